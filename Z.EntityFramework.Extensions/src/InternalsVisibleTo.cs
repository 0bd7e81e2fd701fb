// The tests reach the entity-to-table converters and the engine's schema cache below the licence check.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Z.EntityFramework.Extensions.Tests")]
