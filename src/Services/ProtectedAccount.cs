/*
 * Defines the persisted account shape and the JSON options that encrypt its sensitive parts with
 * Windows DPAPI under the current user. StorageOptions attaches converters by type and property
 * name: the license and the SIP account list are each encrypted as one blob, while passwords, API
 * keys and three license strings are encrypted one value at a time wherever these options
 * serialise those types. Each converter uses its own entropy. When a stored value cannot be
 * decoded, decrypted or parsed, the supplied callback runs and a default takes its place, so the
 * rest of the file still loads.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Garbenia.Models;

namespace Garbenia.Services;

internal sealed class ProtectedAccount
{
    /// <summary>
    /// Accepts a plain JSON object as well as an encrypted string, so an unencrypted license still
    /// loads and is written back encrypted.
    /// </summary>
    private sealed class ProtectedLicense(Action unreadable) : JsonConverter<LicenseInfo?>
    {
        private static readonly byte[] Entropy = "Garbenia/account/v2/license"u8.ToArray();

        public override LicenseInfo? Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            // This path uses the storage options, so the license strings inside the object are
            // read through ProtectedString.
            if (reader.TokenType == JsonTokenType.StartObject)
                return JsonSerializer.Deserialize<LicenseInfo>(ref reader, options);
            try
            {
                if (reader.TokenType != JsonTokenType.String) throw new FormatException();
                var bytes = ProtectedData.Unprotect(reader.GetBytesFromBase64(), Entropy, DataProtectionScope.CurrentUser);
                try { return JsonSerializer.Deserialize<LicenseInfo>(bytes) ?? throw new JsonException(); }
                finally { CryptographicOperations.ZeroMemory(bytes); }
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException or JsonException)
            {
                // Skip moves past a whole non-string value such as an array, leaving the reader on
                // that value's last token as a converter must.
                reader.Skip();
                unreadable();
                return null;
            }
        }

        public override void Write(Utf8JsonWriter writer, LicenseInfo? value, JsonSerializerOptions options)
        {
            // Serialised without the storage options, so the license strings sit plain inside the
            // single ciphertext.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
            try { writer.WriteBase64StringValue(ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser)); }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }
    }

    /// <summary>
    /// Encrypts the whole account list as one value; the list is serialised without the storage
    /// options, so each password sits plain inside that ciphertext.
    /// </summary>
    private sealed class ProtectedSipAccounts(Action unreadable) : JsonConverter<List<SipSettings>?>
    {
        private static readonly byte[] Entropy = "Garbenia/account/v3/sip-accounts"u8.ToArray();

        public override List<SipSettings>? Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            try
            {
                if (reader.TokenType != JsonTokenType.String) throw new FormatException();
                var bytes = ProtectedData.Unprotect(reader.GetBytesFromBase64(), Entropy, DataProtectionScope.CurrentUser);
                try { return JsonSerializer.Deserialize<List<SipSettings>>(bytes) ?? throw new JsonException(); }
                finally { CryptographicOperations.ZeroMemory(bytes); }
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException or JsonException)
            {
                unreadable();
                reader.Skip();
                // An unreadable list becomes empty rather than null.
                return [];
            }
        }

        public override void Write(Utf8JsonWriter writer, List<SipSettings>? value, JsonSerializerOptions options)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
            try { writer.WriteBase64StringValue(ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser)); }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }
    }

    private sealed class ProtectedString(string field, Action unreadable) : JsonConverter<string?>
    {
        /// <summary>
        /// The field name is part of the entropy, for example
        /// "Garbenia/account/v1/SipSettings.Password", so each protected property has its own.
        /// </summary>
        private readonly byte[] _entropy = Encoding.UTF8.GetBytes("Garbenia/account/v1/" + field);
        /// <summary>
        /// JSON null reaches Read, fails the string check and counts as unreadable; Write never
        /// emits null because null is encrypted as an empty string.
        /// </summary>
        public override bool HandleNull => true;

        public override string Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            try
            {
                if (reader.TokenType != JsonTokenType.String) throw new FormatException();
                var bytes = ProtectedData.Unprotect(reader.GetBytesFromBase64(), _entropy, DataProtectionScope.CurrentUser);
                try { return Encoding.UTF8.GetString(bytes); }
                // Credential bytes remain only until the value is copied.
                finally { CryptographicOperations.ZeroMemory(bytes); }
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException)
            {
                reader.Skip();
                unreadable();
                return "";
            }
        }

        public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? "");
            try { writer.WriteBase64StringValue(ProtectedData.Protect(bytes, _entropy, DataProtectionScope.CurrentUser)); }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }
    }

    /// <summary>
    /// A null list is left out of the file instead of being encrypted.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<SipSettings>? SipAccounts { get; set; }
    public LicenseInfo? License { get; set; }

    /// <summary>
    /// The modifier runs for each type contract the resolver builds, and matching both type and
    /// property name limits every converter to the listed members. One callback instance is shared
    /// by all converters.
    /// </summary>
    internal static JsonSerializerOptions StorageOptions(Action unreadable)
    {
        var resolver = new DefaultJsonTypeInfoResolver();
        resolver.Modifiers.Add(type => {
            foreach (var property in type.Properties)
            {
                if (type.Type == typeof(ProtectedAccount) && property.Name == nameof(License))
                    property.CustomConverter = new ProtectedLicense(unreadable);
                if (type.Type == typeof(ProtectedAccount) && property.Name == nameof(SipAccounts))
                    property.CustomConverter = new ProtectedSipAccounts(unreadable);
                // ApiKey is matched by string, so WebhookSettings and RecordingSettings each get
                // entropy keyed by their own type name.
                if ((type.Type == typeof(SipSettings) && property.Name == nameof(SipSettings.Password))
                    || ((type.Type == typeof(WebhookSettings) || type.Type == typeof(RecordingSettings)) && property.Name == "ApiKey")
                    || (type.Type == typeof(LicenseInfo)
                        && property.Name is nameof(LicenseInfo.LicenseKey) or nameof(LicenseInfo.SessionToken) or nameof(LicenseInfo.StatusMessage)))
                    property.CustomConverter = new ProtectedString($"{type.Type.Name}.{property.Name}", unreadable);
            }
        });
        return new JsonSerializerOptions {
            TypeInfoResolver = resolver,
            WriteIndented = true
        };
    }

    /// <summary>
    /// These sections use the same options, so their password and API key values pass through
    /// ProtectedString.
    /// </summary>
    public SipSettings Sip { get; set; } = new();
    public WebhookSettings Webhook { get; set; } = new();
    public RecordingSettings Recording { get; set; } = new();
    public CrmSettings Crm { get; set; } = new();
}
