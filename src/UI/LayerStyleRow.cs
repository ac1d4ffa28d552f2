/*
 * A view model for one dialog row that edits a layer name, a colour choice and an override flag.
 * Each editable setter raises PropertyChanged, refreshes the derived override state, revalidates
 * where needed and fires Changed so an owner can react. The derived values find the typed name
 * among the supplied existing layers, trimmed and ignoring case. ToLayerStyle packages the result,
 * with a null colour meaning ByLayer. Name errors are kept per property for INotifyDataErrorInfo.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Media;
using SmartSlopeGenerator.Abstractions;

namespace SmartSlopeGenerator.UI;

/// <summary>One layer-style row (layer name, colour, override) of the slope dialog.</summary>
public sealed class LayerStyleRow : INotifyPropertyChanged, INotifyDataErrorInfo
{
    /// <summary>
    /// Validate rejects any name containing one of these characters and quotes the first one it
    /// finds.
    /// </summary>
    private const string InvalidLayerChars = "<>/\\\":;?*|,=`";

    private readonly IReadOnlyList<LayerInfo> _layers;
    /// <summary>
    /// Only the LayerNameText key is ever written, so HasErrors reflects only whether the name is
    /// valid.
    /// </summary>
    private readonly Dictionary<string, List<string>> _errors = new();

    private string _layerNameText;
    private CadColor? _color;
    private ColorOption _selectedOption;
    private bool _overrideExisting;
    private bool _isEnabled = true;
    /// <summary>
    /// While AdoptColor changes the selection, this flag makes the SelectedColorOption setter
    /// ignore values written back from the combo box.
    /// </summary>
    private bool _suppressSelection;

    public LayerStyleRow(
        string section,
        IReadOnlyList<LayerInfo> layers,
        string initialLayer,
        CadColor? initialColor)
    {
        Section = section;
        _layers = layers;
        // The list of names is taken once here and does not follow later changes to the layer
        // list.
        LayerNames = layers.Select(l => l.Name).ToList();
        _layerNameText = initialLayer;
        // OptionFor finds ByLayer as the single entry with a null colour. Each named entry pairs
        // an ACI index with its RGB value.
        ColorOptions = new ObservableCollection<ColorOption>
        {
            new ColorOption("ByLayer", null),
            new ColorOption("Red", CadColor.FromAci(1, 255, 0, 0)),
            new ColorOption("Yellow", CadColor.FromAci(2, 255, 255, 0)),
            new ColorOption("Green", CadColor.FromAci(3, 0, 255, 0)),
            new ColorOption("Cyan", CadColor.FromAci(4, 0, 255, 255)),
            new ColorOption("Blue", CadColor.FromAci(5, 0, 0, 255)),
            new ColorOption("Magenta", CadColor.FromAci(6, 255, 0, 255)),
            new ColorOption("White", CadColor.FromAci(7, 255, 255, 255)),
        };

        _color = initialColor;
        // OptionFor may append a custom entry for a colour that is not one of the list's entries.
        // Validate runs here so that an invalid initial name shows an error at once.
        _selectedOption = OptionFor(initialColor);
        Validate();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    /// <summary>
    /// Fires after any edit to the override flag, name, enabled state or colour, separately from
    /// PropertyChanged.
    /// </summary>
    public event Action? Changed;

    public string Section { get; }

    public IReadOnlyList<string> LayerNames { get; }

    public ObservableCollection<ColorOption> ColorOptions { get; }

    /// <summary>The chosen colour, or null for ByLayer.</summary>
    public CadColor? Color => _color;

    public Brush ColorBrush
    {
        get
        {
            // Fallback order: the chosen colour, then the colour of the existing layer with that
            // name, then the section default. For example, with ByLayer chosen, a name that
            // matches no layer and section "Cut", the brush uses CutLayerColor. Each read builds a
            // new brush.
            CadColor? c = _color ?? ExistingLayerAsColor() ?? SectionDefaultColor();
            var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(c.R, c.G, c.B));
            brush.Freeze();
            return brush;
        }
    }

    public bool OverrideExisting
    {
        get => _overrideExisting;
        set
        {
            // There is no equality check, so each assignment raises the events, even when the
            // value is unchanged.
            _overrideExisting = value;
            OnChanged(nameof(OverrideExisting));
            Changed?.Invoke();
        }
    }

    /// <summary>True when the row is enabled and its colour differs from the existing layer's colour.</summary>
    public bool CanOverrideNow => _isEnabled && _color is not null && ExistingLayerColorDiffers();

    public string OverrideHint => CanOverrideNow
        ? "Apply this colour to the existing layer (restyles the layer for this run)."
        : "No effect right now: the layer is new, already has this colour, or the colour is ByLayer.";

    private bool ExistingLayerColorDiffers()
    {
        LayerInfo? existing = FindLayer();
        // Only RGB is compared, so an ACI colour and a true colour with the same RGB count as
        // equal.
        return existing is not null && _color is not null
            && (existing.R != _color.R || existing.G != _color.G || existing.B != _color.B);
    }

    private LayerInfo? FindLayer()
    {
        // The name is trimmed and matched with OrdinalIgnoreCase, so " cut " matches an existing
        // layer called "CUT".
        string name = _layerNameText.Trim();
        return _layers.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    private CadColor? ExistingLayerAsColor()
    {
        LayerInfo? existing = FindLayer();
        return existing is not null ? CadColor.FromRgb(existing.R, existing.G, existing.B) : null;
    }

    /// <summary>
    /// The section strings are matched exactly; any other value, including "cut" in lower case,
    /// gets the generic colour.
    /// </summary>
    private CadColor SectionDefaultColor() => Section switch
    {
        "Cut" => SlopeStyleDefaults.CutLayerColor,
        "Fill" => SlopeStyleDefaults.FillLayerColor,
        _ => SlopeStyleDefaults.GenericLayerColor,
    };

    public string LayerNameText
    {
        get => _layerNameText;
        set
        {
            _layerNameText = value;
            OnChanged(nameof(LayerNameText));
            // Renaming can turn a new layer into an existing one, so the override state and the
            // brush are announced again.
            NotifyOverrideStateChanged();
            Validate();
            Changed?.Invoke();
        }
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            _isEnabled = value;
            OnChanged(nameof(IsEnabled));
            // Disabling the row makes CanOverrideNow false and clears any name error, because
            // Validate checks the name only while the row is enabled.
            NotifyOverrideStateChanged();
            Validate();
            Changed?.Invoke();
        }
    }

    public ColorOption SelectedColorOption
    {
        get => _selectedOption;
        set
        {
            // Null values and re-selecting the current instance are ignored, so a combo that
            // pushes null or the same item again does not fire Changed.
            if (_suppressSelection || value is null || ReferenceEquals(value, _selectedOption))
            {
                return;
            }

            _selectedOption = value;
            _color = value.Color;
            OnChanged(nameof(SelectedColorOption));
            OnChanged(nameof(Color));
            NotifyOverrideStateChanged();
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// The override flag is kept only while CanOverrideNow is true, so a checked box for a new
    /// layer, a matching colour or ByLayer produces false.
    /// </summary>
    public LayerStyle ToLayerStyle() => new(_layerNameText.Trim(), _color, _overrideExisting && CanOverrideNow);

    private void NotifyOverrideStateChanged()
    {
        OnChanged(nameof(CanOverrideNow));
        OnChanged(nameof(OverrideHint));
        OnChanged(nameof(ColorBrush));
    }

    public bool HasErrors => _errors.Count > 0;

    /// <summary>
    /// A null property name (an entity-level query) or a property with no errors yields an empty
    /// sequence.
    /// </summary>
    public IEnumerable GetErrors(string? propertyName)
        => propertyName is not null && _errors.TryGetValue(propertyName, out List<string>? list)
            ? list
            : (IEnumerable)Array.Empty<string>();

    /// <summary>Readable name: named ACIs 1-7, else "RGB r,g,b" for true colours or "Color n".</summary>
    public static string ColorName(CadColor c)
    {
        if (c.IsTrueColor)
        {
            // Invariant formatting keeps the separators fixed: R 10, G 20, B 30 gives "RGB
            // 10,20,30". An ACI 42 gives "Color 42" through the switch below.
            return FormattableString.Invariant($"RGB {c.R},{c.G},{c.B}");
        }

        return c.ColorIndex switch
        {
            1 => "Red",
            2 => "Yellow",
            3 => "Green",
            4 => "Cyan",
            5 => "Blue",
            6 => "Magenta",
            7 => "White",
            _ => "Color " + c.ColorIndex.ToString(CultureInfo.InvariantCulture),
        };
    }

    private void AdoptColor(CadColor color)
    {
        // The try/finally clears the flag even if a Changed handler throws, so later user
        // selections are not ignored.
        _suppressSelection = true;
        try
        {
            _color = color;
            // OptionFor may add or remove entries in ColorOptions, and the combo box could write
            // its selection back while that happens; the flag set above ignores such writes.
            _selectedOption = OptionFor(color);
            OnChanged(nameof(Color));
            Changed?.Invoke();
        }
        finally
        {
            _suppressSelection = false;
        }
    }

    private ColorOption OptionFor(CadColor? color)
    {
        if (color is null)
        {
            // First requires the null-colour ByLayer entry that the constructor adds.
            return ColorOptions.First(o => o.Color is null);
        }

        // Reuse a predefined/existing option with the same colour so the combo box stays in sync.
        ColorOption existing = ColorOptions.FirstOrDefault(o => o.Color is { } c && c == color);
        if (existing is not null)
        {
            return existing;
        }

        // Keep at most one custom entry alongside the predefined list.
        ColorOption? stale = ColorOptions.FirstOrDefault(o => o.Color is { } c && !IsStandardAci(c));
        // Any entry that is not one of the named ACIs 1-7 counts as custom. Example: choosing ACI
        // 42 and then RGB 10,20,30 removes "Color 42" and adds "RGB 10,20,30".
        if (stale is not null)
        {
            ColorOptions.Remove(stale);
        }

        var custom = new ColorOption(ColorName(color), color);
        ColorOptions.Add(custom);
        return custom;
    }

    /// <summary>Named ACIs 1-7 already have fixed swatches; only odd indices or true colours get a custom entry.</summary>
    private static bool IsStandardAci(CadColor c) => !c.IsTrueColor && c.ColorIndex is >= 1 and <= 7;

    private void Validate()
    {
        string text = _layerNameText.Trim();
        string? error = null;

        if (_isEnabled)
        {
            // The length is checked on the trimmed text, so a name made only of spaces fails.
            if (text.Length is < 1 or > 255)
            {
                error = $"{Section} layer name must be between 1 and 255 characters.";
            }
            else if (text.IndexOfAny(InvalidLayerChars.ToCharArray()) >= 0)
            {
                // Example: the name "a;b" produces an error that names ';'.
                char bad = text.First(c => InvalidLayerChars.Contains(c));
                error = $"{Section} layer name must not contain '{bad}' (AutoCAD forbids < > / \\ \" : ; ? * | , = `).";
            }
        }

        // ErrorsChanged is raised each time an error is set, even if it is the same error again.
        // On success it is raised only when an earlier error is being removed.
        bool hadError = _errors.ContainsKey(nameof(LayerNameText));
        if (error is not null)
        {
            _errors[nameof(LayerNameText)] = new List<string> { error };
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(nameof(LayerNameText)));
        }
        else if (hadError)
        {
            _errors.Remove(nameof(LayerNameText));
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(nameof(LayerNameText)));
        }
    }

    private void OnChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>Colour choice: name plus swatch brush (transparent for ByLayer).</summary>
public sealed class ColorOption
{
    public ColorOption(string name, CadColor? color)
    {
        Name = name;
        Color = color;
        if (color is not null)
        {
            var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(color.R, color.G, color.B));
            brush.Freeze();
            Swatch = brush;
        }
        else
        {
            Swatch = Brushes.Transparent;
        }
    }

    public string Name { get; }
    public CadColor? Color { get; }
    public Brush Swatch { get; }
}
