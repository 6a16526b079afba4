using System.Reflection;

[assembly: AssemblyVersion("7.5.7.1691")]
[assembly: AssemblyFileVersion("7.5.7.1691")]
[assembly: AssemblyInformationalVersion("7.5.7.1691")]
