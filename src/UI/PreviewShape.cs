namespace SmartSlopeGenerator.UI;

/// <summary>Base of the vector shapes drawn by the preview.</summary>
public abstract partial record PreviewShape;
