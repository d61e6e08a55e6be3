/*
 * Keeps a mod's registered preference values consistent across a Steam lobby. The host writes its
 * local values into lobby metadata, clients parse that metadata into a snapshot, and GetValue
 * returns snapshot values instead of local ones while a lobby is tracked. Harmony patches on lobby
 * creation, lobby entry, LeaveLobby and the main menu drive Begin and Reset for every instance.
 * The throttled static Update and the Steam lobby data callback call Refresh, which re-checks the
 * lobby owner and then publishes (host) or reads (client) the extended payload. Non-live values
 * stay frozen for the session, while live values follow the host through a revision number that
 * must keep rising.
 */
namespace WelteNia
{
    using HarmonyLib;
    using MelonLoader;
    using Steamworks;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;
    using UnityEngine;

    /// <summary>
    /// Each instance owns one mod's settings, lobby keys and session state, while the registry,
    /// poll timer and Steam callback are static and shared by all instances.
    /// </summary>
    internal sealed class HostSettings
    {
        /// <summary>
        /// Instances are added by the constructor and never removed; the patches, Update and the
        /// lobby data callback all iterate this list.
        /// </summary>
        private static readonly List<HostSettings> Instances = new List<HostSettings>();
        /// <summary>
        /// Created lazily by EnsureCallback on the first Refresh, then shared by every instance.
        /// </summary>
        private static Callback<LobbyDataUpdate_t> dataCallback;
        /// <summary>
        /// Real-time deadline for the next poll, pushed one second ahead each time Update runs.
        /// </summary>
        private static float nextPoll;
        private readonly string modId;
        /// <summary>
        /// Key of the legacy payload, which holds only legacy settings and is written once per
        /// session.
        /// </summary>
        private readonly string lobbyKey;
        private readonly int schemaVersion;
        /// <summary>
        /// Key of the extended payload, which holds every setting plus a revision number.
        /// </summary>
        private readonly string modernKey;
        /// <summary>
        /// The host's last confirmed extended payload, republished unchanged when no live value
        /// differs.
        /// </summary>
        private string modernPayload;
        /// <summary>
        /// The client's last accepted extended payload text, compared first so identical data is
        /// not parsed again.
        /// </summary>
        private string lastModernPayload;
        /// <summary>
        /// Revision of the values in the snapshot; 0 means no extended payload has been accepted
        /// yet.
        /// </summary>
        private long modernRevision;
        /// <summary>
        /// Set when a client could read only the legacy key at capture.
        /// </summary>
        private bool legacyHost;
        private readonly List<ISetting> settings = new List<ISetting>();
        /// <summary>
        /// Key-to-value map that GetValue reads; null makes every setting read its vanilla value.
        /// </summary>
        private Dictionary<string, object> snapshot;
        private CSteamID lobby = CSteamID.Nil;
        /// <summary>
        /// Owner pinned at Begin; Refresh revokes authority whenever the current owner differs from
        /// it.
        /// </summary>
        private CSteamID owner = CSteamID.Nil;
        private bool isHost;
        /// <summary>
        /// True when the session began from lobby creation, which lets a later host Begin for the
        /// same lobby re-run setup in host mode.
        /// </summary>
        private bool hostCreated;
        private bool authorityValid;
        /// <summary>
        /// Once set, Refresh cannot restore authority until the next Begin or Reset clears it.
        /// </summary>
        private bool ownerChanged;
        /// <summary>
        /// Becomes true only after both payloads read back as written; until then each Refresh
        /// retries Publish.
        /// </summary>
        private bool published;
        /// <summary>
        /// Legacy payload text; null means there is nothing to publish.
        /// </summary>
        private string hostPayload;
        /// <summary>
        /// Last warning text and how many times it repeated, used by Warn and Recover to collapse
        /// repeated log lines.
        /// </summary>
        private string warningReason;
        private int warningRepeats;

        /// <summary>
        /// Raised when a session starts, when its owner check fails and when a tracked session is
        /// reset.
        /// </summary>
        internal event Action EffectiveValuesChanged;
        /// <summary>
        /// Raised only after changed live values are accepted, whether published by the host or
        /// parsed by a client.
        /// </summary>
        internal event Action LiveValuesChanged;

        /// <summary>
        /// Rejects a blank mod ID, a schema below 1, an extended key that is too long, and a second
        /// instance with the same lobby key.
        /// </summary>
        internal HostSettings(string modId, int schemaVersion = 1)
        {
            if (string.IsNullOrWhiteSpace(modId))
            {
                throw new ArgumentException("A mod ID is required.", "modId");
            }

            if (schemaVersion < 1)
            {
                throw new ArgumentOutOfRangeException("schemaVersion");
            }

            this.modId = modId;
            this.schemaVersion = schemaVersion;
            // Example: mod ID "Foo" with schema 1 gives "weltenia.foo.settings.v1" and
            // "weltenia.foo.settings.v1.extended". Only the longer extended key needs the length
            // check.
            this.lobbyKey = "weltenia." + modId.ToLowerInvariant() + ".settings.v" + schemaVersion;
            this.modernKey = this.lobbyKey + ".extended";
            // The longer extended key must stay under 255 UTF-8 bytes.
            if (Encoding.UTF8.GetByteCount(this.modernKey) >= 255)
            {
                throw new ArgumentException("The mod ID exceeds the Steam lobby key limit.", "modId");
            }

            // The lobby key uses the lowercased ID, so "Foo" and "foo" collide here.
            foreach (var instance in Instances)
            {
                if (instance.lobbyKey == this.lobbyKey)
                {
                    throw new ArgumentException("The mod already has a settings snapshot.", "modId");
                }
            }

            Instances.Add(this);
        }

        internal bool IsInSession
        {
            // Stays true from Begin until Reset, even when the owner check failed and values read
            // as vanilla.
            get { return this.lobby != CSteamID.Nil; }
        }

        internal bool IsHost
        {
            // Becomes false as soon as Refresh revokes authority, even for the lobby creator.
            get { return this.isHost && this.authorityValid; }
        }

        internal bool UsingLegacyHost
        {
            get
            {
                // True for a client with valid authority whose snapshot came from the legacy key,
                // until an extended payload with revision 1 or higher is accepted.
                return !this.isHost && this.authorityValid &&
                    this.legacyHost && this.modernRevision == 0;
            }
        }

        /// <summary>
        /// Validates the entry and both fallback values, then adds a typed setting. Registration
        /// must happen before any lobby, because the legacy parser expects exactly the set
        /// registered when the session starts.
        /// </summary>
        internal HostSetting<T> Register<T>(
            MelonPreferences_Entry<T> entry,
            T vanillaValue,
            Func<T, bool> validate = null,
            bool live = false,
            bool legacy = true,
            Func<T> localValue = null)
        {
            if (entry == null)
            {
                throw new ArgumentNullException("entry");
            }

            if (string.IsNullOrWhiteSpace(entry.Identifier))
            {
                throw new ArgumentException("A setting identifier is required.", "entry");
            }

            // Tabs and line breaks are the wire delimiters between key and value and between
            // entries.
            if (entry.Identifier.IndexOfAny(new[] { '\n', '\r', '\t' }) >= 0)
            {
                throw new ArgumentException(
                    "Setting identifiers cannot contain wire delimiters.",
                    "entry");
            }

            if (this.lobby != CSteamID.Nil)
            {
                throw new InvalidOperationException("Register settings before entering a lobby.");
            }

            var type = typeof(T);
            if (type != typeof(bool) && type != typeof(int) && type != typeof(float) &&
                type != typeof(string))
            {
                throw new NotSupportedException(
                    "Host settings support bool, int, float and string values.");
            }

            // Only the extended payload carries strings, so a string setting must pass legacy as
            // false.
            if (legacy && type == typeof(string))
            {
                throw new ArgumentException(
                    "String settings must use the extended snapshot.", "legacy");
            }

            foreach (var setting in this.settings)
            {
                if (setting.Key == entry.Identifier)
                {
                    throw new ArgumentException(
                        "Duplicate setting: " + entry.Identifier, "entry");
                }
            }

            var created = new HostSetting<T>(this, entry, vanillaValue, validate, live, legacy, localValue);
            // The vanilla value is what GetValue returns without a snapshot, and the default is
            // what LocalValue returns when the local value is invalid, so both must pass the
            // setting's own checks.
            if (!created.IsValid(vanillaValue))
            {
                throw new ArgumentException(
                    "The vanilla value is invalid: " + entry.Identifier, "vanillaValue");
            }

            if (!created.IsValid(entry.DefaultValue))
            {
                throw new ArgumentException(
                    "The configured default is invalid: " + entry.Identifier, "entry");
            }

            this.settings.Add(created);
            return created;
        }

        /// <summary>
        /// Checks run in order: no lobby gives the local value, a live setting without authority
        /// gives vanilla, a missing snapshot or key gives vanilla, and otherwise the snapshot value
        /// is returned. For example, after the owner changes, a live setting reads vanilla while a
        /// non-live setting keeps its frozen value.
        /// </summary>
        internal T GetValue<T>(string key, T localValue, T vanillaValue, bool live)
        {
            if (this.lobby == CSteamID.Nil)
            {
                return localValue;
            }

            if (live && !this.authorityValid)
            {
                return vanillaValue;
            }

            object value;
            if (this.snapshot == null || !this.snapshot.TryGetValue(key, out value))
            {
                return vanillaValue;
            }

            // The cast holds because snapshot entries come only from this setting's LocalValue or
            // Parse.
            return (T)value;
        }

        /// <summary>
        /// Runs at most once per real-time second for all instances together and refreshes only the
        /// instances tracking a lobby.
        /// </summary>
        internal static void Update()
        {
            if (Time.realtimeSinceStartup < nextPoll)
            {
                return;
            }

            nextPoll = Time.realtimeSinceStartup + 1f;
            foreach (var instance in Instances)
            {
                if (instance.lobby != CSteamID.Nil)
                {
                    instance.Refresh();
                }
            }
        }

        /// <summary>
        /// Starts tracking a lobby as host or client, checks the owner against that role, captures
        /// the snapshot, then refreshes and notifies listeners.
        /// </summary>
        private void Begin(CSteamID newLobby, bool host)
        {
            if (this.settings.Count == 0)
            {
                // With nothing registered, the lobby stays unset and GetValue keeps returning
                // local values.
                return;
            }

            // Repeated entry into the tracked lobby is ignored; only a host Begin not yet marked
            // host-created goes through, for example a host Begin that follows a client Begin for
            // the same lobby.
            if (this.lobby == newLobby && (!host || this.hostCreated))
            {
                return;
            }

            // State is reset only for a different lobby; re-running for the same lobby clears just
            // the fields below.
            if (this.lobby != newLobby)
            {
                this.Reset();
            }

            this.lobby = newLobby;
            this.isHost = false;
            this.hostCreated = host;
            this.authorityValid = false;
            this.ownerChanged = false;
            this.snapshot = null;
            this.published = false;
            this.hostPayload = null;
            this.owner = CSteamID.Nil;
            try
            {
                this.owner = SteamMatchmaking.GetLobbyOwner(this.lobby);
                var self = SteamUser.GetSteamID();
                // A host must own the lobby and a client must not. On a mismatch the owner stays
                // unset, so each later Refresh keeps authority revoked and values read as vanilla.
                if (this.owner == CSteamID.Nil || host && this.owner != self ||
                    !host && this.owner == self)
                {
                    this.owner = CSteamID.Nil;
                    this.Warn("Lobby owner does not identify the expected host; using vanilla settings.");
                    this.Changed();
                    return;
                }

                this.isHost = host;
                this.authorityValid = true;
                if (host)
                {
                    this.CaptureHostSnapshot();
                }
                else
                {
                    this.CaptureClientSnapshot();
                }
            }
            catch (Exception exception)
            {
                this.Warn(
                    "Initial lobby settings failed; vanilla settings are frozen " +
                    "for this session: " + exception.GetType().Name + ": " + exception.Message);
            }

            // Refreshes immediately so a host publishes without waiting a second, and so the Steam
            // callback is registered.
            this.Refresh();
            this.Changed();
        }

        private static void EnsureCallback()
        {
            if (dataCallback == null)
            {
                dataCallback = Callback<LobbyDataUpdate_t>.Create(OnLobbyDataUpdated);
            }
        }

        /// <summary>
        /// Reacts only to lobby-wide data changes (member ID equal to lobby ID) for the lobby an
        /// instance tracks; member data updates are ignored.
        /// </summary>
        private static void OnLobbyDataUpdated(LobbyDataUpdate_t callback)
        {
            foreach (var instance in Instances)
            {
                if (instance.lobby.m_SteamID != callback.m_ulSteamIDLobby ||
                    callback.m_ulSteamIDMember != callback.m_ulSteamIDLobby)
                {
                    continue;
                }

                if (callback.m_bSuccess == 0)
                {
                    instance.Warn(
                        "Steam lobby data update failed; frozen session settings are retained.");
                    continue;
                }

                instance.Refresh();
            }
        }

        /// <summary>
        /// Each LocalValue is read once, so both payloads carry the same values. For example,
        /// schema 1 with legacy bool Enabled true and int Level 3 gives
        /// "1\nEnabled\ttrue\nLevel\t3". The extra byte in the size check counts a terminating null
        /// within the 8192-byte limit.
        /// </summary>
        private void CaptureHostSnapshot()
        {
            var values = new Dictionary<string, object>(StringComparer.Ordinal);
            var builder = new StringBuilder(this.schemaVersion.ToString(CultureInfo.InvariantCulture));
            for (var i = 0; i < this.settings.Count; i++)
            {
                var setting = this.settings[i];
                var value = setting.LocalValue;
                values.Add(setting.Key, value);
                if (setting.Legacy)
                {
                    builder.Append('\n').Append(setting.Key).Append('\t').Append(Format(value));
                }
            }

            var legacy = builder.ToString();
            if (Encoding.UTF8.GetByteCount(legacy) + 1 > 8192)
            {
                throw new FormatException("Settings snapshot exceeds the Steam metadata limit.");
            }

            // The extended payload starts at revision 1, so a client still at revision 0 accepts
            // it. It is built first, so an oversized one leaves no snapshot to publish.
            this.modernPayload = this.BuildModern(values, 1);
            this.hostPayload = legacy;
            this.snapshot = values;
            this.modernRevision = 1;
        }

        /// <summary>
        /// Prefers the extended key and falls back to the legacy key. Parse errors propagate to
        /// Begin's catch, and keys the host did not send read as vanilla.
        /// </summary>
        private void CaptureClientSnapshot()
        {
            var modern = SteamMatchmaking.GetLobbyData(this.lobby, this.modernKey);
            if (!string.IsNullOrEmpty(modern))
            {
                this.snapshot = this.ParseModern(modern, out this.modernRevision);
                this.lastModernPayload = modern;
                MelonLogger.Msg("[" + this.modId + "] Host settings captured; live values follow the host, lobby values remain fixed.");
                return;
            }

            var payload = SteamMatchmaking.GetLobbyData(this.lobby, this.lobbyKey);
            if (string.IsNullOrEmpty(payload))
            {
                this.Warn("Host snapshot is absent; vanilla settings are frozen for this session.");
                return;
            }

            this.snapshot = this.ParseSnapshot(payload);
            this.legacyHost = true;
            MelonLogger.Msg(
                "[" + this.modId + "] Host settings snapshot frozen for lobby " +
                this.lobby + ".");
        }

        /// <summary>
        /// Re-checks the pinned owner before any publish or read. The confirmed flag decides what a
        /// thrown exception does: if the owner was already confirmed, authority stays valid, and
        /// otherwise it is revoked.
        /// </summary>
        private void Refresh()
        {
            var confirmed = false;
            try
            {
            EnsureCallback();
            var currentOwner = SteamMatchmaking.GetLobbyOwner(this.lobby);
            if (this.ownerChanged || this.owner == CSteamID.Nil || currentOwner != this.owner)
            {
                this.authorityValid = false;
                // Only a different non-null owner is sticky. If the owner query returns null once,
                // the next poll that sees the pinned owner restores authority.
                if (currentOwner != CSteamID.Nil && currentOwner != this.owner)
                {
                    this.ownerChanged = true;
                }

                this.Warn(
                    "Lobby owner changed or is unavailable; authority revoked and " +
                    "frozen session settings retained.");
                return;
            }

            var recovered = !this.authorityValid;
            this.authorityValid = true;
            confirmed = true;
            if (recovered)
            {
                MelonLogger.Msg("[" + this.modId + "] Pinned lobby authority recovered; frozen settings retained.");
            }

            if (this.isHost)
            {
                // Null here means the host capture failed, so there is nothing to publish.
                if (this.hostPayload == null)
                {
                    return;
                }

                if (!this.published)
                {
                    this.Publish();
                }
                else
                {
                    this.RefreshHostLive();
                }
                return;
            }

            this.RefreshClientLive();
            }
            catch (Exception exception)
            {
                this.authorityValid = confirmed;
                this.Warn(
                    "Refresh lobby settings failed; frozen session settings retained: " +
                    exception.GetType().Name + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Writes the legacy payload only if the lobby holds different text, then reads it back,
        /// then does the same for the extended payload. Published is set only when both match, so
        /// any failure is retried on the next Refresh.
        /// </summary>
        private void Publish()
        {
            if (SteamMatchmaking.GetLobbyData(this.lobby, this.lobbyKey) != this.hostPayload &&
                !SteamMatchmaking.SetLobbyData(this.lobby, this.lobbyKey, this.hostPayload))
            {
                this.Warn("SetLobbyData rejected the settings snapshot for lobby " + this.lobby + ".");
                return;
            }

            if (SteamMatchmaking.GetLobbyData(this.lobby, this.lobbyKey) != this.hostPayload)
            {
                this.Warn("Settings snapshot readback differs for lobby " + this.lobby + ".");
                return;
            }

            if (!this.PublishModern(this.modernPayload))
            {
                return;
            }

            this.published = true;
            this.Recover();
            MelonLogger.Msg(
                "[" + this.modId + "] Settings snapshot confirmed by local lobby readback for " +
                this.lobby + ".");
        }

        /// <summary>
        /// Strict parser: the schema line must match, the line count must equal the legacy settings
        /// plus one, and each line needs exactly one tab, no carriage return, and a known legacy
        /// key that has not appeared before. Together these ensure every legacy key is present. For
        /// example, two legacy settings require exactly three lines.
        /// </summary>
        private Dictionary<string, object> ParseSnapshot(string payload)
        {
            if (Encoding.UTF8.GetByteCount(payload) + 1 > 8192)
            {
                throw new FormatException("Settings snapshot exceeds the Steam metadata limit.");
            }

            var lines = payload.Split('\n');
            if (lines[0] != this.schemaVersion.ToString(CultureInfo.InvariantCulture))
            {
                throw new FormatException("Settings snapshot schema mismatch.");
            }

            var expected = this.settings.FindAll(setting => setting.Legacy);
            if (lines.Length != expected.Count + 1)
            {
                throw new FormatException("Settings snapshot has missing or extra keys.");
            }

            var parsed = new Dictionary<string, object>(StringComparer.Ordinal);
            for (var i = 1; i < lines.Length; i++)
            {
                var line = lines[i];
                var separator = line.IndexOf('\t');
                // A separator at index 0 means an empty key, and -1 means no tab.
                if (separator <= 0 || separator != line.LastIndexOf('\t') || line.IndexOf('\r') >= 0)
                {
                    throw new FormatException("Settings snapshot has an invalid entry delimiter.");
                }

                var key = line.Substring(0, separator);
                if (parsed.ContainsKey(key))
                {
                    throw new FormatException("Settings snapshot has a duplicate or missing key.");
                }

                var setting = settings.Find(candidate => candidate.Key == key && candidate.Legacy);
                if (setting == null)
                {
                    throw new FormatException("Settings snapshot has an unknown key: " + key);
                }

                parsed.Add(key, setting.Parse(line.Substring(separator + 1)));
            }

            return parsed;
        }

        /// <summary>
        /// Header "2\t&lt;revision&gt;" is followed by one entry per registered setting, legacy or
        /// not. For example, revision 3 starts "2\t3". A missing key in values throws, so callers
        /// pass a complete map.
        /// </summary>
        private string BuildModern(Dictionary<string, object> values, long revision)
        {
            var builder = new StringBuilder("2\t" + revision.ToString(CultureInfo.InvariantCulture));
            foreach (var setting in this.settings)
            {
                builder.Append('\n').Append(setting.Key).Append('\t').Append(Format(values[setting.Key]));
            }

            var payload = builder.ToString();
            if (Encoding.UTF8.GetByteCount(payload) + 1 > 8192)
            {
                throw new FormatException("Extended settings exceed the Steam metadata limit.");
            }

            return payload;
        }

        /// <summary>
        /// Looser than the legacy parser: unknown keys are skipped and missing keys are simply
        /// absent, but duplicates and bad delimiters still throw. NumberStyles.None accepts only
        /// digits, so a revision such as "-1" or " 2" fails, and 0 is rejected as well.
        /// </summary>
        private Dictionary<string, object> ParseModern(string payload, out long revision)
        {
            if (Encoding.UTF8.GetByteCount(payload) + 1 > 8192)
            {
                throw new FormatException("Extended settings exceed the Steam metadata limit.");
            }

            var lines = payload.Split('\n');
            var header = lines[0].Split('\t');
            if (header.Length != 2 || header[0] != "2" ||
                !long.TryParse(
                    header[1], NumberStyles.None,
                    CultureInfo.InvariantCulture, out revision) || revision < 1)
            {
                throw new FormatException("Invalid extended settings schema or revision.");
            }

            var values = new Dictionary<string, object>(StringComparer.Ordinal);
            var keys = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 1; i < lines.Length; i++)
            {
                var separator = lines[i].IndexOf('\t');
                if (separator <= 0 || separator != lines[i].LastIndexOf('\t') ||
                    lines[i].IndexOf('\r') >= 0)
                {
                    throw new FormatException("Invalid extended settings delimiter.");
                }

                var key = lines[i].Substring(0, separator);
                if (!keys.Add(key))
                {
                    throw new FormatException("Duplicate extended setting: " + key);
                }

                var setting = this.settings.Find(candidate => candidate.Key == key);
                if (setting != null)
                {
                    values.Add(key, setting.Parse(lines[i].Substring(separator + 1)));
                }
            }

            return values;
        }

        /// <summary>
        /// Applies the same write-if-different and readback check as Publish. On false the caller's
        /// snapshot, revision and payload stay unchanged.
        /// </summary>
        private bool PublishModern(string payload)
        {
            if (SteamMatchmaking.GetLobbyData(this.lobby, this.modernKey) != payload &&
                !SteamMatchmaking.SetLobbyData(this.lobby, this.modernKey, payload))
            {
                this.Warn("SetLobbyData rejected the extended settings; last confirmed values retained.");
                return false;
            }

            if (SteamMatchmaking.GetLobbyData(this.lobby, this.modernKey) != payload)
            {
                this.Warn("Extended settings readback differs; last confirmed values retained.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Compares each live setting's current local value with the snapshot, and non-live values
        /// keep their captured values. With no change, the current payload is re-sent and
        /// confirmed. A change is committed only after publishing succeeds.
        /// </summary>
        private void RefreshHostLive()
        {
            if (this.snapshot == null)
            {
                return;
            }

            var values = new Dictionary<string, object>(this.snapshot, StringComparer.Ordinal);
            var changed = false;
            foreach (var setting in this.settings)
            {
                if (!setting.Live)
                {
                    continue;
                }

                var current = setting.LocalValue;
                object previous;
                if (!values.TryGetValue(setting.Key, out previous) || !object.Equals(previous, current))
                {
                    values[setting.Key] = current;
                    changed = true;
                }
            }

            if (!changed)
            {
                if (this.PublishModern(this.modernPayload))
                {
                    this.Recover();
                }
                return;
            }

            // Checked arithmetic turns a revision overflow into an exception, which Refresh
            // catches.
            var revision = checked(this.modernRevision + 1);
            // Example: at revision 1 a live float changes from 1.5 to 2, so this builds revision
            // 2. If publishing fails, the snapshot still holds 1.5 and the next poll rebuilds
            // revision 2.
            var payload = this.BuildModern(values, revision);
            if (!this.PublishModern(payload))
            {
                return;
            }

            this.snapshot = values;
            this.modernRevision = revision;
            this.modernPayload = payload;
            this.Recover();
            this.Changed(this.LiveValuesChanged);
        }

        /// <summary>
        /// Accepts the host's extended payload only when its text changed and its revision is
        /// higher, then merges live keys only, so non-live values stay as captured. Revision and
        /// text are recorded even when no live value differs.
        /// </summary>
        private void RefreshClientLive()
        {
            var payload = SteamMatchmaking.GetLobbyData(this.lobby, this.modernKey);
            if (string.IsNullOrEmpty(payload) || payload == this.lastModernPayload)
            {
                return;
            }

            long revision;
            var values = this.ParseModern(payload, out revision);
            // Text that changed without a higher revision is not recorded, so this warns on every
            // poll until the revision rises; Warn collapses the repeats.
            if (revision <= this.modernRevision)
            {
                this.Warn("Extended settings revision did not advance; last confirmed values retained.");
                return;
            }

            var current = this.snapshot == null
                ? new Dictionary<string, object>(StringComparer.Ordinal)
                : new Dictionary<string, object>(this.snapshot, StringComparer.Ordinal);
            var changed = false;
            foreach (var setting in this.settings)
            {
                object value;
                if (!setting.Live || !values.TryGetValue(setting.Key, out value))
                {
                    continue;
                }

                object previous;
                if (!current.TryGetValue(setting.Key, out previous) || !object.Equals(previous, value))
                {
                    current[setting.Key] = value;
                    changed = true;
                }
            }

            this.snapshot = current;
            this.modernRevision = revision;
            this.lastModernPayload = payload;
            this.Recover();
            if (changed)
            {
                this.Changed(this.LiveValuesChanged);
            }
        }

        /// <summary>
        /// Strings become "s:" plus Base64 of their UTF-8 bytes, so tabs and line breaks cannot
        /// appear on the wire. Floats use round-trip formatting, bools lowercase words, and
        /// anything else is cast to int, which the four types accepted by Register make safe.
        /// </summary>
        private static string Format(object value)
        {
            var text = value as string;
            if (text != null)
            {
                return "s:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
            }

            if (value is float)
            {
                return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            }

            return value is bool
                ? ((bool)value ? "true" : "false")
                : ((int)value).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Logs a reason once and counts consecutive repeats. For example, one reason seen four
        /// times logs once with a count of 3, and the next different reason first logs "repeated 3
        /// times".
        /// </summary>
        private void Warn(string reason)
        {
            if (this.warningReason == reason)
            {
                this.warningRepeats++;
                return;
            }

            if (this.warningRepeats > 0)
            {
                MelonLogger.Warning(
                    "[" + this.modId + "] Previous settings warning repeated " +
                    this.warningRepeats + " times.");
            }

            this.warningReason = reason;
            this.warningRepeats = 0;
            MelonLogger.Warning("[" + this.modId + "] " + reason);
        }

        /// <summary>
        /// Does nothing unless a warning is pending. The logged count includes the first
        /// occurrence.
        /// </summary>
        private void Recover()
        {
            if (this.warningReason == null)
            {
                return;
            }

            MelonLogger.Msg(
                "[" + this.modId + "] Lobby settings recovered after " +
                (this.warningRepeats + 1) + " warning occurrences.");
            this.warningReason = null;
            this.warningRepeats = 0;
        }

        private void Changed()
        {
            this.Changed(this.EffectiveValuesChanged);
        }

        /// <summary>
        /// Calls each handler separately, so one that throws is logged and the rest still run.
        /// </summary>
        private void Changed(Action handlers)
        {
            if (handlers == null)
            {
                return;
            }

            var listeners = handlers.GetInvocationList();
            for (var i = 0; i < listeners.Length; i++)
            {
                try
                {
                    ((Action)listeners[i])();
                }
                catch (Exception exception)
                {
                    MelonLogger.Error("[" + this.modId + "] Apply effective settings failed.", exception);
                }
            }
        }

        /// <summary>
        /// Clears all session state so GetValue returns local values again. Listeners are notified
        /// only if a lobby was being tracked.
        /// </summary>
        private void Reset()
        {
            var sessionWasActive = this.lobby != CSteamID.Nil;
            this.lobby = CSteamID.Nil;
            this.owner = CSteamID.Nil;
            this.isHost = false;
            this.hostCreated = false;
            this.authorityValid = false;
            this.ownerChanged = false;
            this.published = false;
            this.snapshot = null;
            this.hostPayload = null;
            this.modernPayload = null;
            this.lastModernPayload = null;
            this.modernRevision = 0;
            this.legacyHost = false;
            this.warningReason = null;
            this.warningRepeats = 0;
            if (sessionWasActive)
            {
                MelonLogger.Msg("[" + this.modId + "] Session settings cleared; local settings restored.");
                this.Changed();
            }
        }

        /// <summary>
        /// Runs after the dispatcher handles a successful lobby creation and starts a host session
        /// on every instance.
        /// </summary>
        [HarmonyPatch(typeof(SteamInviteDispatcher), "OnLobbyCreated")]
        private static class CreatedPatch
        {
            private static void Postfix(LobbyCreated_t callback)
            {
                if (callback.m_eResult != EResult.k_EResultOK)
                {
                    return;
                }

                var lobby = new CSteamID(callback.m_ulSteamIDLobby);
                foreach (var instance in Instances)
                {
                    instance.Begin(lobby, true);
                }
            }
        }

        [HarmonyPatch(typeof(SteamInviteDispatcher), "OnLobbyEntered")]
        private static class EnteredPatch
        {
            /// <summary>
            /// Acts only when the enter response is 1. Instances already hosting this lobby are
            /// skipped, so entering the lobby one just created keeps host mode.
            /// </summary>
            private static void Prefix(LobbyEnter_t callback)
            {
                if (callback.m_EChatRoomEnterResponse != 1)
                {
                    return;
                }

                var lobby = new CSteamID(callback.m_ulSteamIDLobby);
                foreach (var instance in Instances)
                {
                    if (!instance.isHost || instance.lobby != lobby)
                    {
                        instance.Begin(lobby, false);
                    }
                }
            }
        }

        [HarmonyPatch(typeof(SteamMatchmaking), "LeaveLobby")]
        private static class LeavePatch
        {
            /// <summary>
            /// Runs before LeaveLobby and resets only the instances tracking the lobby being left.
            /// </summary>
            private static void Prefix(CSteamID steamIDLobby)
            {
                foreach (var instance in Instances)
                {
                    if (instance.lobby == steamIDLobby)
                    {
                        instance.Reset();
                    }
                }
            }
        }

        [HarmonyPatch(typeof(MainMenu), "Start")]
        private static class MenuPatch
        {
            /// <summary>
            /// Resets every instance on reaching the main menu; an instance with no lobby is
            /// cleared without raising events.
            /// </summary>
            private static void Prefix()
            {
                foreach (var instance in Instances)
                {
                    instance.Reset();
                }
            }
        }
    }

    /// <summary>
    /// One registered setting, whatever its value type.
    /// </summary>
    internal interface ISetting
    {
        string Key { get; }
        bool Live { get; }
        bool Legacy { get; }
        /// <summary>
        /// Returns a value that passes IsValid, or the entry's default.
        /// </summary>
        object LocalValue { get; }
        bool IsValid(object value);
        /// <summary>
        /// Converts one wire value and throws FormatException for a bad form or an invalid result.
        /// </summary>
        object Parse(string value);
    }

    /// <summary>
    /// Typed setting whose Value is routed through the owning HostSettings, so callers get local,
    /// vanilla or host values according to session state.
    /// </summary>
    internal sealed class HostSetting<T> : ISetting
    {
        private readonly HostSettings owner;
        private readonly MelonPreferences_Entry<T> entry;
        private readonly T vanillaValue;
        private readonly Func<T, bool> validate;
        private readonly Func<T> localValue;
        /// <summary>
        /// Remembers whether the last local read was invalid, so the warning and recovery messages
        /// are logged once per transition.
        /// </summary>
        private bool invalidLocal;

        internal HostSetting(
            HostSettings owner,
            MelonPreferences_Entry<T> entry,
            T vanillaValue,
            Func<T, bool> validate,
            bool live,
            bool legacy,
            Func<T> localValue)
        {
            this.owner = owner;
            this.entry = entry;
            this.vanillaValue = vanillaValue;
            this.validate = validate;
            this.localValue = localValue;
            this.Live = live;
            this.Legacy = legacy;
        }

        internal T Value
        {
            get { return this.owner.GetValue(this.Key, (T)this.LocalValue, this.vanillaValue, this.Live); }
        }

        public string Key
        {
            get { return this.entry.Identifier; }
        }

        public bool Live { get; private set; }
        public bool Legacy { get; private set; }

        public object LocalValue
        {
            get
            {
                // A supplied local-value function takes precedence over the preference entry.
                var current = this.localValue == null ? this.entry.Value : this.localValue();
                if (this.IsValid(current))
                {
                    if (this.invalidLocal)
                    {
                        MelonLogger.Msg("Local setting recovered: " + this.Key);
                    }
                    this.invalidLocal = false;
                    return current;
                }

                if (!this.invalidLocal)
                {
                    MelonLogger.Warning(
                        "Invalid local setting " + this.Key +
                        "; using its configured default without overwriting the file.");
                }

                this.invalidLocal = true;
                return this.entry.DefaultValue;
            }
        }

        /// <summary>
        /// Checks the type first, which also rejects null. It then rejects non-finite floats, and
        /// strings over 1024 UTF-8 bytes or containing NUL, before running the custom validator.
        /// For example, a NaN float fails without calling the validator.
        /// </summary>
        public bool IsValid(object value)
        {
            if (!(value is T))
            {
                return false;
            }

            var number = value as float?;
            if (number != null && (float.IsNaN(number.Value) || float.IsInfinity(number.Value)))
            {
                return false;
            }

            var text = value as string;
            if (text != null && (Encoding.UTF8.GetByteCount(text) > 1024 || text.IndexOf('\0') >= 0))
            {
                return false;
            }

            return this.validate == null || this.validate((T)value);
        }

        /// <summary>
        /// Chooses a branch from T. Each branch needs the exact wire form Format produces and
        /// re-checks the result with IsValid. The string branch uses strict Base64 and strict UTF-8
        /// decoding, so malformed data throws rather than being silently replaced.
        /// </summary>
        public object Parse(string value)
        {
            bool parsedBool;
            if (typeof(T) == typeof(bool) && bool.TryParse(value, out parsedBool))
            {
                if (!this.IsValid(parsedBool))
                {
                    throw new FormatException("Settings value is out of range: " + this.Key);
                }
                return parsedBool;
            }

            int parsedInt;
            if (typeof(T) == typeof(int) && int.TryParse(
                value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedInt))
            {
                if (!this.IsValid(parsedInt))
                {
                    throw new FormatException("Settings value is out of range: " + this.Key);
                }
                return parsedInt;
            }

            float parsedFloat;
            if (typeof(T) == typeof(float) && float.TryParse(
                value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedFloat))
            {
                if (!this.IsValid(parsedFloat))
                {
                    throw new FormatException("Settings value is out of range: " + this.Key);
                }
                return parsedFloat;
            }

            if (typeof(T) == typeof(string) && value.StartsWith("s:", StringComparison.Ordinal))
            {
                var decoded = new UTF8Encoding(false, true)
                    .GetString(Convert.FromBase64String(value.Substring(2)));
                if (!this.IsValid(decoded))
                {
                    throw new FormatException("Settings value is out of range: " + this.Key);
                }
                return decoded;
            }

            // Reached when the text does not parse as T, or a string value lacks the "s:" prefix.
            throw new FormatException("Invalid settings value: " + this.Key);
        }
    }
}
