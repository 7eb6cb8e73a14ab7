using System.Runtime.Serialization;

namespace MultiDeskWinForms
{
    /// <summary>
    /// The licence server's reply to an activation. RetryAfterSeconds, AttemptsRemaining and
    /// AttemptsLimit stay null when the server leaves them out.
    /// </summary>
    [DataContract]
    internal sealed class LicenseResult
    {
        [DataMember(Name = "success")]
        public bool Success { get; set; }

        [DataMember(Name = "status")]
        public string Status { get; set; }

        [DataMember(Name = "retry_after_seconds")]
        public int? RetryAfterSeconds { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "attempts_remaining")]
        public int? AttemptsRemaining { get; set; }

        [DataMember(Name = "attempts_limit")]
        public int? AttemptsLimit { get; set; }

        // ISO 8601, e.g. "2027-12-31T23:59:59Z"; given only on success.
        [DataMember(Name = "expires_at")]
        public string ExpiresAt { get; set; }
    }
}
