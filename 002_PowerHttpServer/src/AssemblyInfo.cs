using System.Reflection;

[assembly: AssemblyTitle("PowerHttpServer")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("Example Systems")]
[assembly: AssemblyProduct("PowerHttpServer")]
[assembly: AssemblyCopyright("Copyright © Example Systems 2015-2017")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]
[assembly: AssemblyVersion("1.3.8642.17101")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("PowerHttpServer.Tests")]
