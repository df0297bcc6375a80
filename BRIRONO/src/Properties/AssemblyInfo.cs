using System.Reflection;
using BRIRONO.Conference.Framework.ClientCommLib;

// The product version is the revision the log-on screen shows after the file version.
[assembly: AssemblyInformationalVersion(SVNINFO.RevisionNumberString)]
