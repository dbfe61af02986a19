/*
 * A XAML markup extension that resolves its key through Localizer.Current.Translate once, when the
 * element loads.
 */
using System.Windows.Markup;
using DrabeRel.Core.Localization;

namespace DrabeRel.App.Localization;

/// XAML markup: <c>{loc:Tr tweaks.plan}</c>.
[MarkupExtensionReturnType(typeof(string))]
public sealed class TrExtension : MarkupExtension
{
    public TrExtension() { }
    public TrExtension(string key) => Key = key;

    /// <summary>
    /// This lets XAML pass the key positionally.
    /// </summary>
    [ConstructorArgument("key")]
    public string Key { get; set; } = string.Empty;

    public override object ProvideValue(IServiceProvider serviceProvider) => Localizer.Current.Translate(Key);
}
