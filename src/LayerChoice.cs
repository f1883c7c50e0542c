/*
 * View-model types for the import picker. RemoteSource describes one remote item and derives its
 * badge, whether it can be deleted and its size text from Kind and Size. ProjectChoice groups
 * sources under a project and builds a title and summary. LayerChoice wraps a LayerSource with
 * selection and imported flags that raise PropertyChanged, and calls its owner back on every real
 * selection change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using ZallaNor.ArcGISPro.Services;

namespace ZallaNor.ArcGISPro;

public sealed record RemoteSource(string Id, string Name, string Kind, long Size, object Item)
{
    public string Badge => Kind switch
    {
        "cloud" => "En la nube",
        "backup" => "Respaldo",
        "transfer" => "Del teléfono",
        _ => "Archivo",
    };
    public bool CanDelete => Kind is "transfer" or "backup";
    public string DeleteTip => Kind == "transfer" ? "Borrar esta transferencia de la nube"
                                                  : "Borrar este respaldo de la nube";
    /// <summary>
    /// Sizes under 1 MiB show in KB with a minimum of 1: 300 bytes shows 1 KB and 5120 shows 5 KB.
    /// Larger sizes show in MB to one decimal, so 1572864 shows 1.5 MB.
    /// </summary>
    public string Detail => Kind == "cloud" ? "Capas guardadas en este proyecto"
                                            : Size < 1024 * 1024 ? $"{Math.Max(1, Size / 1024.0):N0} KB"
                                            : $"{Size / 1048576.0:N1} MB";
}

public sealed class ProjectChoice(string key, string name, string? cloudId = null)
{
    public string Key { get; } = key;
    public string Name { get; } = name;
    public string? CloudId { get; } = cloudId;
    /// <summary>
    /// Starts as the cloud id but, unlike CloudId, can be reassigned.
    /// </summary>
    public string? ProjectId { get; set; } = cloudId;
    public List<RemoteSource> Sources { get; } = [];
    /// <summary>
    /// A name that parses as a GUID counts as unnamed, and Title then shows only its first eight
    /// characters.
    /// </summary>
    public bool IsUnnamed => Guid.TryParse(Name, out _);
    public string Title => IsUnnamed ? "Proyecto sin nombre · " + Name[..8] : Name;
    /// <summary>
    /// For cloud projects one is subtracted from the source count, so three sources read "Capas en
    /// la nube · 2 archivos" and a single source shows no count.
    /// </summary>
    public string Summary => CloudId is null
        ? $"{Sources.Count} " + (Sources.Count == 1 ? "archivo disponible" : "archivos disponibles")
        : "Capas en la nube" + (Sources.Count > 1 ? $" · {Sources.Count - 1} archivos" : "");
}

public sealed class LayerChoice : INotifyPropertyChanged
{
    private readonly Action _selectionChanged;
    private bool _isSelected;
    private bool _alreadyImported;

    public LayerChoice(LayerSource source, Action selectionChanged)
    {
        _selectionChanged = selectionChanged;
        Source = source;
    }

    public LayerSource Source { get; }
    public string Name => Source.Name;
    public string ProjectName => Source.ProjectName ?? "";
    public bool ShowProjectName => !string.IsNullOrWhiteSpace(ProjectName);

    public bool AlreadyImported
    {
        get => _alreadyImported;
        internal set
        {
            if (_alreadyImported == value) return;
            _alreadyImported = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AlreadyImported)));
        }
    }
    public string KindLabel => LayerKind.Label(Source.Kind, Source.Geometry);

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            // The owner's callback runs after PropertyChanged and only on a real change, so
            // assigning the same value does nothing.
            _selectionChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
