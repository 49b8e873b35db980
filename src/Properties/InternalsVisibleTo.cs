using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("VelteRix.Prototype.Tests")]
