[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Kerbcast.Tests")]
