namespace ZallaNor.ArcGISPro.Services;

/// <summary>An immutable snapshot of import progress: items done, total items and the current item.</summary>
public readonly record struct ImportProgress(int Done, int Total, string Current);
