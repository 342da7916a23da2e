// Replaces Branomex.Shared.YamlEditor (the maker's shared in-game YAML editor): a registry of a mod's
// YAML documents and an editor that opens, validates, saves and closes them. There is no drawn UI: the
// host drives the open editor through YamlEditorBehaviour.Instance (Open, Text, Save, Close).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace Branomex.Shared.YamlEditor
{
    public sealed class YamlDocument
    {
        public YamlDocument(string id, string title, string path, Func<string, string> validation, Func<bool> canEdit, Func<string> readOnlyReason)
        {
            Id = id;
            Title = title;
            Path = path;
            Validation = validation;
            CanEdit = canEdit;
            ReadOnlyReason = readOnlyReason;
        }

        public string Id { get; }
        public string Title { get; }
        public string Path { get; }
        /// <summary>Null when the text is valid, else the message.</summary>
        internal Func<string, string> Validation { get; }
        internal Func<bool> CanEdit { get; }
        internal Func<string> ReadOnlyReason { get; }
    }

    public static class YamlValidation
    {
        /// <summary>Wraps a check that throws on invalid text.</summary>
        public static Func<string, string> FromExceptional(Action<string> validate) => text =>
        {
            try { validate(text); return null; }
            catch (Exception ex) { return ex.Message; }
        };

        /// <summary>Takes a check that already returns null when valid, else the message.</summary>
        public static Func<string, string> FromTryPattern(Func<string, string> validate) => validate;
    }

    public static class YamlEditorRegistry
    {
        private static readonly List<YamlDocument> RegisteredDocuments = new();

        /// <summary>Starts the mod's registry afresh.</summary>
        public static void Initialize(string modGuid, string modName) => RegisteredDocuments.Clear();

        /// <summary>A document registered again under the same id replaces the earlier one.</summary>
        public static void Register(YamlDocument document)
        {
            RegisteredDocuments.RemoveAll(d => d.Id == document.Id);
            RegisteredDocuments.Add(document);
        }

        /// <summary>Host API: the registered documents in registration order.</summary>
        public static IReadOnlyList<YamlDocument> Documents => RegisteredDocuments;

        public static bool IsOpen => YamlEditorBehaviour.Instance != null && YamlEditorBehaviour.Instance.Document != null;
    }

    /// <summary>The editor. Host API: Instance, Open, Text, Save, Close, Document.</summary>
    public sealed class YamlEditorBehaviour : MonoBehaviour
    {
        public static YamlEditorBehaviour Instance { get; private set; }
        /// <summary>The open document, or null.</summary>
        public YamlDocument Document { get; private set; }
        /// <summary>The text being edited.</summary>
        public string Text { get; set; }

        private void Awake() => Instance = this;

        private void OnDestroy()
        {
            if (ReferenceEquals(Instance, this)) Instance = null;
        }

        /// <summary>Opens a registered document with its file's current text ("" when the file is missing).</summary>
        public void Open(string id)
        {
            Document = YamlEditorRegistry.Documents.FirstOrDefault(d => d.Id == id) ?? throw new ArgumentException("No YAML document is registered as '" + id + "'.");
            Text = File.Exists(Document.Path) ? File.ReadAllText(Document.Path) : string.Empty;
        }

        /// <summary>
        /// Writes Text to the document's file when the document may be edited here and Text passes its
        /// validation. Returns null when saved, else why nothing was written.
        /// </summary>
        public string Save()
        {
            if (Document == null) return "No YAML document is open.";
            if (!Document.CanEdit()) return "Read-only: " + (Document.ReadOnlyReason?.Invoke() ?? "this document cannot be edited now") + ".";
            var error = Document.Validation(Text);
            if (error != null) return error;
            File.WriteAllText(Document.Path, Text);
            return null;
        }

        public void Close()
        {
            Document = null;
            Text = null;
        }
    }

    /// <summary>A config entry that opens the editor.</summary>
    public static class YamlEditorButton
    {
        /// <summary>
        /// Binds a bool entry: setting it to true opens the editor on the first registered document
        /// and sets the entry back to false.
        /// </summary>
        public static void Bind(ConfigFile config, string section, string key)
        {
            var entry = config.Bind(section, key, false, new ConfigDescription("Set to true to open the in-game YAML editor on this mod's rule files."));
            entry.Value = false;
            entry.SettingChanged += (_, _) =>
            {
                if (!entry.Value) return;
                entry.Value = false;
                var editor = YamlEditorBehaviour.Instance;
                if (editor != null && YamlEditorRegistry.Documents.Count > 0) editor.Open(YamlEditorRegistry.Documents[0].Id);
            };
        }
    }

    /// <summary>Display hints read by a configuration manager.</summary>
    public sealed class ConfigurationManagerAttributes
    {
        public bool? IsAdvanced { get; set; }
    }
}
