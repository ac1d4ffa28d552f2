/*
 * Named stages of a slope commit in order, from opening the undo record through closing it.
 */
namespace SmartSlopeGenerator.Abstractions
{
    public enum CommitStep
    {
        NotStarted,
        OpeningUndoRecord,
        CreatingLayers,
        OpeningTransaction,
        AppendingStrokes,
        CreatingGroup,
        BuildingMaskHatch,
        CommittingTransaction,
        ClosingUndoRecord,
        Done,
    }
}
