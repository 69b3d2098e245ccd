// Part of the stand-in for the game (not the real game): it lets the tests reach its internals.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]
