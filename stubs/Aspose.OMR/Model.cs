// Stand-in for Aspose.OMR (not served by any registry here): the sheet markup the engine draws,
// the recognition pattern (.omr) it writes beside the sheet, and the recognition result.
// Coordinates are millimetres from the page's top-left corner.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Aspose.OMR.Model
{
    /// <summary>One page to draw: its size, resolution and items in drawing order.</summary>
    public class PageMarkup
    {
        public double WidthMm { get; set; }
        public double HeightMm { get; set; }
        public int Dpi { get; set; } = 200;
        public List<MarkupItem> Items { get; set; } = new List<MarkupItem>();
    }

    /// <summary>
    /// Kind: "text" (box X,Y,Width,Height), "line" (from X,Y by Width,Height), "rect", "image" (ImagePath),
    /// "bubble" (centre X,Y, diameter Width; Text printed inside; Name/Value go to the pattern).
    /// </summary>
    public class MarkupItem
    {
        public string Kind { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public string Text { get; set; }
        public double FontSize { get; set; } = 10;
        public bool Bold { get; set; }
        /// <summary>0 = right, 1 = centre, 2 = left (right-to-left text).</summary>
        public int Align { get; set; } = 1;
        public double Stroke { get; set; } = 0.3;
        public bool Filled { get; set; }
        public string ImagePath { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>The .omr pattern: bubbles (centre and diameter) grouped by element, in the order they were drawn.</summary>
    public class TemplatePattern
    {
        public double PageWidthMm { get; set; }
        public double PageHeightMm { get; set; }
        public List<PatternElement> Elements { get; set; } = new List<PatternElement>();
    }

    public class PatternElement
    {
        public string Name { get; set; }
        public List<PatternBubble> Bubbles { get; set; } = new List<PatternBubble>();
    }

    public class PatternBubble
    {
        public string Value { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Size { get; set; }
    }

    /// <summary>Values read from one sheet: per element, the values of its marked bubbles joined in pattern order.</summary>
    public class RecognitionResult
    {
        private readonly List<KeyValuePair<string, string>> _values;

        public RecognitionResult(List<KeyValuePair<string, string>> values) => _values = values;

        public string GetJson() =>
            JsonConvert.SerializeObject(_values.Select(v => new { ElementName = v.Key, Value = v.Value }));

        public string GetCsv() =>
            "Element Name,Value\n" + string.Join("\n", _values.Select(v => v.Key + "," + v.Value));
    }
}
