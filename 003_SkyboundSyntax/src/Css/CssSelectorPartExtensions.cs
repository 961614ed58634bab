/*
 * Classifies selector parts as combinators by checking whether their kind lies in the enum range
 * from CombinatorChild through CombinatorGridColumn.
 */
namespace Skybound.Syntax.Css
{
    public static class CssSelectorPartExtensions
    {
        public static bool IsCombinator(this CssSelectorPart part)
        {
            return IsCombinator(part.PartType);
        }

        public static bool IsCombinator(this CssSelectorPartType partType)
        {
            // This relies on the enum order, so any member declared between these two bounds also
            // counts as a combinator.
            return partType >= CssSelectorPartType.CombinatorChild && partType <= CssSelectorPartType.CombinatorGridColumn;
        }
    }
}
