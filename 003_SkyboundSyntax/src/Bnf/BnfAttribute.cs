/*
 * Holds one rule attribute: a name plus the raw tokens of its argument. Null inputs become an
 * empty name and an empty token list, so later reads need no null checks.
 */
using System.Collections.Generic;
using System.Linq;

namespace Skybound.Syntax.Bnf
{
    public sealed class BnfAttribute
    {
        public BnfAttribute(string name, IReadOnlyList<Token> value)
        {
            _Name = name ?? string.Empty;
            _Value = value ?? EmptyArray<Token>.Instance;
        }

        public static readonly BnfAttribute Public = new BnfAttribute("public", null);
        public static readonly BnfAttribute NoInline = new BnfAttribute("no-inline", null);
        
        private readonly string _Name;
        public string Name
        {
            get { return _Name; }
        }

        private readonly IReadOnlyList<Token> _Value;
        public IReadOnlyList<Token> Value
        {
            get { return _Value; }
        }

        public override string ToString()
        {
            // Renders as @name(...) with the argument tokens joined without separators; for
            // example, no-inline with no tokens gives @no-inline().
            return "@" + Name + "(" + Value.Aggregate(string.Empty, (str, token) => str + token.Value) + ")";
        }
    }
}
