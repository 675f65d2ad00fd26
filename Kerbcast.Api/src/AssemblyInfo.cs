[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Kerbcast")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Kerbcast.Tests")]
