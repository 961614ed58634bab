using System.Reflection;
using System.Runtime.CompilerServices;

// Xpcom checks this version against the engine build it binds (Firefox 61.0), and the factory identity is made from it.
[assembly: AssemblyVersion("61.0.1.0")]

// The thunks and delegate types that the manual marshaler generates at run time live in this signed dynamic assembly
// and reach the internal interop interfaces.
[assembly: InternalsVisibleTo("Skybound.XBrowse.Mozilla.RuntimeGenerated, PublicKey=0024000004800000940000000602000000240000525341310004000001000100bffc8d1e1d6cc39265be196f3fd202533159b3d4811f17c410da0bce5c5658d67e7586274d9111bc97f07bedf85a571584b937a6894c54c67ad61eac65b5907589856bed4c7d0a4c33d0e16865ba5b78ab8675a1d221720d8daa543964bd9f8ed11d8f34e69c79e87db18132d27d14eb3154c33cf5f409c041f85c5edb27699d")]
