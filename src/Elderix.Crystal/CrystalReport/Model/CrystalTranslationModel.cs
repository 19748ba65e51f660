/*
 * A keyword with per-language translation lines and a default, which the tests expect to be used
 * when the language has no line or only whitespace.
 */
using System.Collections.Generic;

namespace Elderix.Crystal.Model
{
    public class CrystalTranslationModel
    {
        public string Keyword { get; set; }
        public string DefaultTranslation { get; set; }
        public List<CrystalTranslationLine> Lines { get; set; } = new List<CrystalTranslationLine>();
    }

    public class CrystalTranslationLine
    {
        public int LanguageCode { get; set; }
        public string Translation { get; set; }
    }
}
