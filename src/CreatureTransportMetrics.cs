/*
 * Counts scans, candidate evaluations and clearance checks for one piece of transport work. Each
 * counter only grows, through its Record method, because the setters are private.
 */
namespace TeleportCreatures
{
    internal sealed class CreatureTransportMetrics
    {
        public int CharactersScanned { get; private set; }
        public int CandidatesEvaluated { get; private set; }
        public int ClearanceChecks { get; private set; }

        public void RecordCharacterScanned() { CharactersScanned++; }
        public void RecordCandidateEvaluated() { CandidatesEvaluated++; }
        public void RecordClearanceCheck() { ClearanceChecks++; }
    }
}
