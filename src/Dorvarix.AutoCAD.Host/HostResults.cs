namespace Dorvarix.AutoCAD.Host;

/// <summary>Outcome of a user-facing operation: whether it succeeded and the message to show.</summary>
internal sealed record OperationResult(bool Succeeded, string Message);

internal sealed record AssetPreviewResult(
    bool Succeeded,
    string Message,
    string? PreviewPath = null,
    bool IsRealPreview = false);

/// <summary>RemainingBlockReferences is -1 when the export failed before the file was verified.</summary>
internal sealed record DeliveryExportResult(
    bool Succeeded,
    string Message,
    string OutputPath,
    int ExplodedReferences,
    int RemainingBlockReferences,
    int Entities);
