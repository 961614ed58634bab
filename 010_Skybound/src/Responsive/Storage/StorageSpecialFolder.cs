/*
 * Special folders with explicit int codes; declaration order differs from numeric order.
 */
namespace Skybound.Responsive.Storage {
	public enum StorageSpecialFolder: int {
		Desktop     = 0x0000,				// 0
		Computer    = 0x0011,				// 17
		Network     = 0x0012,				// 18
		Documents   = 0x0005,				// 5   
		Profile     = 0x0028,				// 40  
	}
}
