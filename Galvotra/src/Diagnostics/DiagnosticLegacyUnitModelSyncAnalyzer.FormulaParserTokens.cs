/*
 * Collects dependency alias candidates and provides the character-level scanning of a simple
 * formula parser, whose methods move a shared _position cursor forward through _text and never
 * back.
 */
namespace Galvotra.Diagnostics;

public static partial class DiagnosticLegacyUnitModelSyncAnalyzer
{
    /// <summary>
    /// Adds each usable named alias once, after trimming punctuation wrappers, in the given order.
    /// </summary>
    private static void AddNamedDependencyCandidates(List<string> candidates, HashSet<string> seen, IEnumerable<string> values)
    {
        foreach (var value in values)
        {
            var alias = NormalizeDependencyAliasText(value);
            // The alias enters seen only when usable, and seen persists across calls, so a value
            // normalizing to an alias already seen is dropped and first-appearance order is kept.
            if (CanTryResolveNamedDependencyAlias(alias) && seen.Add(alias))
                candidates.Add(alias);
        }
    }

    private sealed partial class SimpleFormulaParser
    {
        private void SkipWhiteSpace()
        {
            while (_position < _text.Length && char.IsWhiteSpace(_text[_position]))
                _position++;
        }

        /// <summary>Consumes the character when it is next.</summary>
        private bool Match(char c)
        {
            // Unlike identifier parsing, whitespace is not skipped first, so a space before c
            // makes the match fail.
            if (_position >= _text.Length || _text[_position] != c)
                return false;

            _position++;
            return true;
        }

        private bool TryParseIdentifier(out string identifier)
        {
            SkipWhiteSpace();
            var start = _position;
            if (_position < _text.Length && (char.IsLetter(_text[_position]) || _text[_position] == '_'))
            {
                _position++;
                while (_position < _text.Length && (char.IsLetterOrDigit(_text[_position]) || _text[_position] == '_'))
                    _position++;
            }

            // When the first character is neither a letter nor '_', start equals _position and the
            // result is empty and false, though the leading whitespace stays consumed; 'x1_y+2'
            // yields 'x1_y'.
            identifier = _text[start.._position];
            return identifier.Length > 0;
        }
    }
}
