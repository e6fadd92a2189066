/*
 * Ping check definition read from snake_case keys, tying a named check to an asset and account
 * with its host, check type, timing values and timestamps.
 */
using System;
using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models
{
    [DataContract]
    public class PingCheck
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "slug")]
        public string Slug { get; set; }

        [DataMember(Name = "asset_id")]
        public int AssetId { get; set; }

        [DataMember(Name = "account_id")]
        public int AccountId { get; set; }

        [DataMember(Name = "check_type")]
        public string CheckType { get; set; }

        [DataMember(Name = "created_at")]
        public DateTime CreatedAt { get; set; }

        [DataMember(Name = "updated_at")]
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// AlarmAfter and ReArmAfter are plain ints with no unit fixed by this class.
        /// </summary>
        [DataMember(Name = "alarm_after")]
        public int AlarmAfter { get; set; }

        /// <summary>
        /// The interval is in seconds, as the wire key schedule_every_seconds states, although the
        /// property is named ScheduleValue.
        /// </summary>
        [DataMember(Name = "schedule_every_seconds")]
        public int ScheduleValue { get; set; }

        [DataMember(Name = "remote_host")]
        public string RemoteHost { get; set; }

        [DataMember(Name = "re_arm_after")]
        public int ReArmAfter { get; set; }
    }
}
