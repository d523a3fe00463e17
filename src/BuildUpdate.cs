namespace BelneLor;

/// <summary>
/// One report from the builder: a line of text, a progress fraction from 0 to 1 when the line
/// carries one, and whether the line starts a new stage.
/// </summary>
internal sealed record BuildUpdate(string Text, double? Progress, bool IsStage);
