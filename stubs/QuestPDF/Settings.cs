// Stands in for QuestPDF, which the NuGet registry does not serve: settings and the plain types of
// QuestPDF.Infrastructure that AiTrader's PDF exporters and App.xaml.cs use.
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>The licence the program declares at start.</summary>
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community }

    public class DocumentMetadata
    {
        public string? Title { get; set; }
    }

    /// <summary>A slot that takes one element; the methods that fill it are in QuestPDF.Fluent.</summary>
    public interface IContainer { }

    public interface IDocumentContainer
    {
        void Page(Action<QuestPDF.Fluent.PageDescriptor> handler);
    }

    /// <summary>Text style; an unset value is taken from the enclosing (page) style.</summary>
    public sealed record TextStyle
    {
        internal string? Family { get; init; }
        internal float? Size { get; init; }
        internal string? Color { get; init; }
        internal bool? IsBold { get; init; }
        internal bool? IsItalic { get; init; }
        internal float? LineHeightFactor { get; init; }

        public TextStyle FontFamily(string family) => this with { Family = family };
        public TextStyle FontSize(float size) => this with { Size = size };
        public TextStyle FontColor(string color) => this with { Color = color };

        internal TextStyle Over(TextStyle parent) => new()
        {
            Family = Family ?? parent.Family,
            Size = Size ?? parent.Size,
            Color = Color ?? parent.Color,
            IsBold = IsBold ?? parent.IsBold,
            IsItalic = IsItalic ?? parent.IsItalic,
            LineHeightFactor = LineHeightFactor ?? parent.LineHeightFactor,
        };
    }
}
