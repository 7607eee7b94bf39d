using System;
using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyFileVersion("1.0.0.2")]

[assembly: AssemblyDelaySign(false)]

[assembly: CLSCompliant(true)]
