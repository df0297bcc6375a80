/*
 * Holds fixed build constants: the build time as text and as a DateTime restored from its binary
 * form, the build machine, and the revision as string and int.
 */
using System;

namespace BRIRONO.Conference.Framework.ClientCommLib
{
    public class SVNINFO
    {
        public const string BuildTime = "03/02/2017 16:36:14";
        public static readonly DateTime BuildTimeStamp = DateTime.FromBinary(5247926712167512151L);
        public const string BuildMachine = "BUILD2";
        public const string RevisionString = "419";
        public const int RevisionNumber = 419;
        public const string RevisionNumberString = "419";
    }
}
