/*
 * Lists the seven binary operators a length expression can apply.
 */
namespace Skybound.XApp.LengthExpressions {
    public enum BinaryLengthOperator {
        Add,
        Subtract,
        Multiply,
        Divide,
        Modulus,
        Min,
        Max,
    }
}
