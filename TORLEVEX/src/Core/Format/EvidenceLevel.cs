/*
 * Defines the levels of evidence that can back a structural claim, from a single observation up to
 * unresolved.
 */
namespace TORLEVEX.Core.Format
{
    public enum EvidenceLevel
    {
        Single,

        ObservedRepeatedSa,

        AppEditedIdenticalInProject,

        DertracomPositionConfirmed,

        DertracomConsistencyChecked,

        Unresolved
    }
}
