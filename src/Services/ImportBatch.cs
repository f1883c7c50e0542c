using System.Collections.Generic;

namespace ZallaNor.ArcGISPro.Services;

/// <summary>The destination of an import, its results and whether it was cancelled.</summary>
public sealed record ImportBatch(
    ImportDestination Destination,
    IReadOnlyList<object> Results,
    bool Cancelled);
