// The stand-in game lets the tests reach its internals.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]
