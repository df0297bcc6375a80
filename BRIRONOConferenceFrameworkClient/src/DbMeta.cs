/*
 * Defines the JSON-serializable records for tenants, user accounts, groups, memberships and call
 * logs, along with the logic that belongs to them. That logic covers password strength scoring
 * from a company's policy, PBKDF2 password hashing and checking, a SHA-512 digest over a user's
 * fields, and flag tests. Related records hold both a navigation object and a private id field,
 * and the exposed id prefers the object's Id and falls back to the field. A record therefore works
 * whether it was loaded with its parent or only with ids. Call log durations are computed when
 * read, from the UTC start and end times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using System.Text.RegularExpressions;

namespace BRIRONO.Conference.Framework.ClientCommLib
{
    #region Table metadata

    // Company is a "tenant" - users from separate companies are separated in-application

     internal class Company : JsonableObj
    {
        public int Id { get; set; }
        [MaxLength(80)] public string Name { get; set; }
        public int MaxEndpointConnections { get; set; }
        public CompanyFlags Flags { get; set; }

        [MaxLength(50)] public string KioskAuthKey { get; set; }
        [MaxLength(50)] public string AgoraProjectId { get; set; }
        [MaxLength(80)] public string AgoraProjectName { get; set; }
        [MaxLength(50)] public string APIKey { get; set; }

        [JsonConverter(typeof(Newtonsoft.Json.Converters.IsoDateTimeConverter))] public DateTime? ExpireDate { get; set; }
        public int DeleteDays { get; set; }

        /// <summary>
        /// This is the only way to specify who is allowed to initiate a call - anonymous or not - and
        /// whether it will be encrypted
        /// </summary>
        [MaxLength(80)] public string AllUsersGroupName { get; set; }
        public CallEncryptionModes CallEncryptionMode { get; set; }

        public long PurchasedMinutes { get; set; }
        public long UsedMinutes { get; set; }
        public DateTime? UsedMinutesDate { get; set; }
        public long LastUsageEmailValue { get; set; }
        public int UsageEmailTriggerValue { get; set; }


        public int PasswordPolicy_MinLength { get; set; }
        public PasswordScore PasswordPolicy_MinScore { get; set; }
        public PasswordCharCheck PasswordPolicy_CharCheck { get; set; }


        #region Password Policy Checks

        static readonly Regex PWNumberCheckRegex = new Regex(@"\d+", RegexOptions.ECMAScript | RegexOptions.Compiled);
        static readonly Regex PWLowerCheckRegex = new Regex(@"[a-z]", RegexOptions.ECMAScript | RegexOptions.Compiled);
        static readonly Regex PWUpperCheckRegex = new Regex(@"[A-Z]", RegexOptions.ECMAScript | RegexOptions.Compiled);
        static readonly Regex PWSymbolCheckRegex = new Regex(@"[!,@,#,$,%,^,&,*,?,_,~,-,£,(,)]", RegexOptions.ECMAScript | RegexOptions.Compiled);
        public PasswordScore GetPasswordScore(string password)
        {
            // The minimum length is never below 4: even with PasswordPolicy_MinLength set to 0 or
            // 3, a 3-character password is Invalid.
            bool isMinLengthFailure = password == null || password.Length < Math.Max(4, PasswordPolicy_MinLength);
            if (isMinLengthFailure)
                return PasswordScore.Invalid;

            int passScore = (int)PasswordScore.VeryWeak;

            // The repeated-character test runs only when a character-check policy is set. A
            // password made of one repeated character, such as "aaaaaaaa", returns VeryWeak, or
            // Invalid when the policy is PasswordCharCheck.Invalid, before any other scoring.
            if(PasswordPolicy_CharCheck != default(PasswordCharCheck))
            {
                var checkChar = password[0];
                bool hasRepeats = true;
                for(int i=1; i<password.Length; i++)
                {
                    if(checkChar != password[i])
                    {
                        hasRepeats = false;
                        break; 
                    }
                }

                if(hasRepeats)
                {
                    if (PasswordPolicy_CharCheck != PasswordCharCheck.Invalid)
                        return PasswordScore.VeryWeak;

                    return PasswordScore.Invalid;
                }
            }

            // pad length check
            if(password.Length >= PasswordPolicy_MinLength + 4)
                passScore += 1;

            // One point is added for a length of at least MinLength + 4, then one each for mixed
            // case, for digits with another class, and for symbols with another class. For
            // example, with MinLength 8, "Passw0rd!xyz" has 12 characters and earns all four
            // points, giving VeryWeak plus four before clamping.
            bool hasLowers = PWLowerCheckRegex.IsMatch(password);
            bool hasUppers = PWUpperCheckRegex.IsMatch(password);
            // With RegexOptions.ECMAScript, \d matches only ASCII 0 to 9, so digits from other
            // scripts do not count.
            bool hasNumbers = PWNumberCheckRegex.IsMatch(password);
            bool hasSymbols = PWSymbolCheckRegex.IsMatch(password);

            // A password of only digits, or only symbols, gains nothing from these three checks,
            // because each one needs a second character class.
            if (hasLowers & hasUppers)
                passScore++;

            if ((hasLowers | hasUppers | hasSymbols) & hasNumbers)
                passScore++;

            if ((hasLowers | hasUppers | hasNumbers) & hasSymbols)
                passScore++;

            // Keeps the sum between VeryWeak and VeryStrong, so a higher total is capped at
            // VeryStrong.
            passScore = Math.Min(Math.Max(passScore, (int)PasswordScore.VeryWeak), (int)PasswordScore.VeryStrong);

            return (PasswordScore)passScore;
        }

        #endregion // Password Policy Checks

        // convenience
        public string DisplayName()
        {
            // Appends " (DEMO)" only when the Demo flag is set; for example, Name "Alpha" becomes
            // "Alpha (DEMO)".
            return Name + (IsDemo() ? " (DEMO)" : "");
        }
        public bool IsDemo()
        {
            return (Flags & CompanyFlags.Demo) != CompanyFlags.None;
        }
        public bool IsActive()
        {
            return (Flags & CompanyFlags.Active) != CompanyFlags.None;

        }

    }

    // User account
    internal class User : JsonableObj
    {
        [JsonIgnore] int _CompanyId;

        public int Id { get; set; }
        /// <summary>
        /// Prefers the loaded Company's Id and uses _CompanyId only when Company is null; both are
        /// left out of JSON.
        /// </summary>
        [JsonIgnore] public int CompanyId => Company?.Id ?? _CompanyId;
        public Company Company { get; set; }
        [MaxLength(100)] public string Email { get; set; }
        [MaxLength(16)] public byte[] PassHash { get; set; }
        [MaxLength(16)] public byte[] PassSalt { get; set; }
        [MaxLength(30)] public string FirstName { get; set; }
        [MaxLength(30)] public string LastName { get; set; }
        [MaxLength(60)] public string DisplayName { get; set; }
        public UserFlags Flags { get; set; }
        public List<UserGroupMembership> GroupMemberships { get; set; } = new List<UserGroupMembership>();

        [JsonIgnore] public byte[] RowHash { get; private set; }
        /// <summary>
        /// Builds a SHA-512 digest over the user's fields in a fixed order. Id and CompanyId go in
        /// as 4-byte big-endian ints, then Email as UTF-16, PassHash, PassSalt, the three names as
        /// UTF-16, and finally Flags as an 8-byte big-endian long. Null strings add no bytes, but
        /// PassHash and PassSalt must be set or the write throws. Reordering any step changes every
        /// digest.
        /// </summary>
        public byte[] ComputeRowHash()
        {
            using (var ms = new System.IO.MemoryStream(8192))
            {
                var buf = System.BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder(Id));
                ms.Write(buf, 0, buf.Length);

                buf = System.BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder(CompanyId));
                ms.Write(buf, 0, buf.Length);

                buf = System.Text.Encoding.Unicode.GetBytes(Email ?? "");
                ms.Write(buf, 0, buf.Length);
                ms.Write(PassHash, 0, PassHash.Length);
                ms.Write(PassSalt, 0, PassSalt.Length);

                buf = System.Text.Encoding.Unicode.GetBytes(FirstName ?? "");
                ms.Write(buf, 0, buf.Length);

                buf = System.Text.Encoding.Unicode.GetBytes(LastName ?? "");
                ms.Write(buf, 0, buf.Length);

                buf = System.Text.Encoding.Unicode.GetBytes(DisplayName ?? "");
                ms.Write(buf, 0, buf.Length);

                buf = System.BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder((long)Flags));
                ms.Write(buf, 0, buf.Length);

                // Rewinds the stream because ComputeHash reads from the current position, which is
                // at the end after the writes.
                ms.Seek(0, System.IO.SeekOrigin.Begin);
                // The single static SHA512Cng instance is shared by all users, and hash algorithm
                // objects are not thread-safe, so every use holds this lock.
                lock (s_sha512)
                    return s_sha512.ComputeHash(ms);
            }
        }

        static System.Security.Cryptography.SHA512Cng s_sha512 = new System.Security.Cryptography.SHA512Cng();
        /// <summary>
        /// Changing this count, or the 16-byte output length, makes every stored PassHash fail
        /// Auth, because Auth must rebuild the hash with the same parameters.
        /// </summary>
        const int PassHashIterations = 100000;

        // Set the password by passing in the plaintext password
        public void SetPass(string pass)
        {
            // new salt, then the hash is derived from the raw password and the salt (PBKDF2)
            PassSalt = Guid.NewGuid().ToByteArray();
            // The salt is the 16 bytes of a new Guid and the hash is a 16-byte PBKDF2 output with
            // SHA-256, matching the MaxLength(16) on both columns.
            using (var kdf = new System.Security.Cryptography.Rfc2898DeriveBytes(pass, PassSalt, PassHashIterations, System.Security.Cryptography.HashAlgorithmName.SHA256))
                PassHash = kdf.GetBytes(16);
        }

        /// <summary>
        /// XORs the salt into the given array in place, so passHash must be at least as long as
        /// PassSalt.
        /// </summary>
        public void ApplySalt(byte[] passHash)
        {
            for (int i = 0; i < PassSalt.Length; ++i)
                passHash[i] ^= PassSalt[i];
        }

        /// <summary>
        /// Re-derives the hash from the candidate password with the stored salt and the same
        /// iteration count and algorithm, then compares all 16 bytes; any difference returns false.
        /// PassSalt and PassHash must already be set.
        /// </summary>
        public bool Auth(string pass)
        {
            byte[] hash;
            using (var kdf = new System.Security.Cryptography.Rfc2898DeriveBytes(pass, PassSalt, PassHashIterations, System.Security.Cryptography.HashAlgorithmName.SHA256))
                hash = kdf.GetBytes(16);

            for (int i = 0; i < hash.Length; ++i)
                if (hash[i] != PassHash[i])
                    return false;

            return true;
        }

        /// <summary>
        /// Reads each pair of characters as one hex byte, so "0aFF" gives {0x0A, 0xFF}. An odd
        /// length throws because the last Substring runs past the end, a non-hex character throws
        /// FormatException, and null throws.
        /// </summary>
        public static byte[] HexStrToBytes(string hex)
        {
            return Enumerable.Range(0, hex.Length).
                Where(x => x % 2 == 0).
                Select(x => Convert.ToByte(hex.Substring(x, 2), 16)).
                ToArray();
        }
 
        public bool HasUserFlagSet(UserFlags flagsToCheck, bool hasAny = false)
        {
            return HasUserFlagSet(Flags, flagsToCheck, hasAny);
        }
        /// <summary>
        /// With hasAny false, every bit in flagsToCheck must be set; with hasAny true, one bit is
        /// enough. For flags A|B checked against A|C, the first mode gives false and the second
        /// true. Checking None gives true and false respectively.
        /// </summary>
        public static bool HasUserFlagSet(UserFlags userFlags, UserFlags flagsToCheck, bool hasAny = false)
        {
            if (hasAny)
                return (userFlags & flagsToCheck) != UserFlags.None;

            return (userFlags & flagsToCheck) == flagsToCheck;
        }
    }

    internal class Group : JsonableObj
    {
        [JsonIgnore] int _CompanyId;

        public int Id { get; set; }
        [JsonIgnore] public int CompanyId => Company?.Id ?? _CompanyId;
        public Company Company { get; set; }
        [MaxLength(80)] public string Name { get; set; }
        public List<UserGroupMembership> UserMemberships { get; set; } = new List<UserGroupMembership>();
    }

    internal class UserGroupMembership : JsonableObj
    {
        [JsonIgnore] int _UserId, _GroupId;
        [JsonIgnore] public int UserId => User?.Id ?? _UserId;
        public User User { get; set; }
        [JsonIgnore] public int GroupId => Group?.Id ?? _GroupId;
        public Group Group { get; set; }
        public GroupFlags Flags { get; set; }

        /// <summary>
        /// Builds a membership from ids alone and leaves User and Group null, so UserId and GroupId
        /// return these stored ids until objects are attached.
        /// </summary>
        internal static UserGroupMembership CreateFromIds(int userId, int groupId, GroupFlags flags = GroupFlags.None)
        {
            return new UserGroupMembership
            {
                _UserId = userId,
                _GroupId = groupId,
                Flags = flags
            };
        }
    }

    #endregion

    internal class CallLog : JsonableObj
    {
        /// <summary>
        /// Unlike in User and Group, the id field is serialized under the name CompanyId while
        /// Company is ignored. JSON therefore carries only the id, and a deserialized log reads
        /// CompanyId from this field.
        /// </summary>
        [JsonProperty("CompanyId")] int _CompanyId;

        public long Id { get; set; }
        [JsonIgnore] public int CompanyId => Company?.Id ?? _CompanyId;
        [JsonIgnore] public Company Company { get; set; }

        [JsonConverter(typeof(Newtonsoft.Json.Converters.IsoDateTimeConverter))] public DateTime StartTimeUTC { get; set; }
        [JsonConverter(typeof(Newtonsoft.Json.Converters.IsoDateTimeConverter))] public DateTime? EndTimeUTC { get; set; }
        public short UTCOffsetMinutes { get; set; }

        public DateTime StartTimeLocal { get; private set; }
        public DateTime? EndTimeLocal { get; private set; }

        public int MaxActiveEndpoints { get; set; }

        [JsonProperty("DurationSeconds")]
        public int DurationSeconds
        {
            get
            {
                // An open call, with no EndTimeUTC, is measured up to the current UTC time. Both
                // ends are marked UTC before subtracting, and Math.Round uses banker's rounding:
                // 90.4 seconds gives 90, 90.6 gives 91, and 90.5 gives 90.
                return (int)Math.Round(((DateTime.SpecifyKind(EndTimeUTC ?? DateTime.UtcNow, DateTimeKind.Utc) - DateTime.SpecifyKind(StartTimeUTC, DateTimeKind.Utc)).TotalSeconds), 0);
            }
        }

        public List<CallLogParticipant> Participants { get; set; } = new List<CallLogParticipant>();
    }

    /// <summary>
    /// Represents N_CallLogParticipants
    /// </summary>
    internal class CallLogParticipant : JsonableObj
    {
        /// <summary>
        /// Serialized as CallLogId so the parent id travels in JSON while the CallLog object itself
        /// is ignored.
        /// </summary>
        [JsonProperty("CallLogId")] private long _CallLogId;

        public long Id { get; set; }
        [JsonIgnore] public long CallLogId => CallLog?.Id ?? _CallLogId;
        [JsonIgnore] public CallLog CallLog { get; set; }

        /// <summary>
        /// Since this participant could have multiple endpoints over the online course of a call, we track these by a virtual "endpoint ID"
        /// </summary>
        public int EndpointId { get; set; }

        [JsonConverter(typeof(Newtonsoft.Json.Converters.IsoDateTimeConverter))] public DateTime StartTimeUTC { get; set; }
        [JsonConverter(typeof(Newtonsoft.Json.Converters.IsoDateTimeConverter))] public DateTime? EndTimeUTC { get; set; }
        public short UTCOffsetMinutes { get; set; }

        public DateTime StartTimeLocal { get; private set; }
        public DateTime? EndTimeLocal { get; private set; }

        public CallLogParticipantTypes Type { get; set; }

        /// <summary>
        /// These may chance over the course of a call (even if rare), so we track this for each endpoint in call
        /// </summary>
        [MaxLength(100)] public string Name { get; set; }
        [MaxLength(60)] public string DisplayName { get; set; }
        [MaxLength(80)] public string GroupName { get; set; }

        [MaxLength(60)] public string EndpointName { get; set; }
        public CallLogEndpointTypes EndpointType { get; set; }

        [JsonProperty("DurationSeconds")]
        public int DurationSeconds
        {
            get
            {
                // Computed the same way as CallLog.DurationSeconds, using this endpoint's own UTC
                // start and end.
                return (int)Math.Round(((DateTime.SpecifyKind(EndTimeUTC ?? DateTime.UtcNow, DateTimeKind.Utc) - DateTime.SpecifyKind(StartTimeUTC, DateTimeKind.Utc)).TotalSeconds), 0);
            }
        }
    }
}
