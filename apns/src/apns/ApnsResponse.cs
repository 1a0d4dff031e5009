/*
 * Models the outcome of sending one push. ApnsResponse can be built only through Successful or
 * Error. ApnsErrorResponsePayload holds a JSON error body: it turns the raw reason text into the
 * enum, and the converter below turns its millisecond timestamp into a DateTimeOffset.
 */
using Newtonsoft.Json;
using System;

namespace apns
{
    public class ApnsResponse
    {
        public ApnsResponseReason Reason { get; }
        public string ReasonString { get; }
        public bool IsSuccessful { get; }

        /// <summary>
        /// Lets Newtonsoft.Json deserialize through this private constructor by matching its
        /// parameter names to the JSON property names.
        /// </summary>
        [JsonConstructor]
        private ApnsResponse(ApnsResponseReason reason, string reasonString, bool isSuccessful)
        {
            Reason = reason;
            ReasonString = reasonString;
            IsSuccessful = isSuccessful;
        }

        public static ApnsResponse Successful()
        {
            return new ApnsResponse(ApnsResponseReason.Success, null, true);
        }

        public static ApnsResponse Error(ApnsResponseReason reason, string reasonString)
        {
            return new ApnsResponse(reason, reasonString, false);
        }
    }

    public class ApnsErrorResponsePayload
    {
        [JsonIgnore]
        public ApnsResponseReason Reason
        {
            get
            {
                // The name match is case-sensitive. A null or unrecognized reason yields Unknown,
                // while a numeric string parses to that number even if no member has it.
                if (Enum.TryParse(ReasonRaw, out ApnsResponseReason value))
                    return value;
                return ApnsResponseReason.Unknown;
            }
        }

        [JsonProperty("reason")]
        public string ReasonRaw { get; set; }

        [JsonConverter(typeof(UnixTimestampMillisecondsJsonConverter))]
        public DateTimeOffset? Timestamp { get; set; }
    }

    public class UnixTimestampMillisecondsJsonConverter : JsonConverter<DateTimeOffset>
    {
        public override DateTimeOffset ReadJson(JsonReader reader, Type objectType, DateTimeOffset existingValue,
            bool hasExistingValue, JsonSerializer serializer)
        {
            // Expects an integer token, which Newtonsoft.Json boxes as a long; a value of 1500
            // becomes 1.5 seconds after the Unix epoch.
            return DateTimeOffset.FromUnixTimeMilliseconds((long)reader.Value);
        }

        public override void WriteJson(JsonWriter writer, DateTimeOffset value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returning false makes the serializer fall back to its default writing, so WriteJson is
        /// never reached.
        /// </summary>
        public override bool CanWrite => false;
    }
}
