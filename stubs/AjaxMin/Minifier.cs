// Stand-in for the Microsoft Ajax Minifier (AjaxMin.dll), which the NuGet registry here does not
// serve. It holds only what MergeFile's Program.minifier uses by reflection and hands the work to
// NUglify.
using System;
using NUglify;

namespace Microsoft.Ajax.Utilities
{
    public enum OutputMode
    {
        SingleLine,
        MultipleLines
    }

    public class CodeSettings
    {
        public OutputMode OutputMode { get; set; }
        public bool CollapseToLiteral { get; set; }
        public int IndentSize { get; set; }
        public bool PreserveFunctionNames { get; set; }
        public bool CombineDuplicateLiterals { get; set; }
        public bool EscapeString { get; set; }
    }

    public class Minifier
    {
        public string MinifyJavaScript(string source, CodeSettings settings)
        {
            var codeSettings = new NUglify.JavaScript.CodeSettings
            {
                OutputMode = (NUglify.OutputMode)Enum.Parse(typeof(NUglify.OutputMode), settings.OutputMode.ToString()),
                CollapseToLiteral = settings.CollapseToLiteral,
                Indent = new string(' ', settings.IndentSize),
                PreserveFunctionNames = settings.PreserveFunctionNames
            };
            return Uglify.Js(source, codeSettings).Code;
        }
    }
}
