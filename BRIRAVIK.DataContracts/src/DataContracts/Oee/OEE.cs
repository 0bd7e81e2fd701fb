/*
 * Request and response messages for the OEE service contract. Each response derives from
 * ResponseBase, which carries authentication and transaction failure flags plus a message. Most
 * requests address a machine by ShopCode plus a short MachineNumber. Run rates are set with a unit
 * time, a start and end time, FlaggableDays, and exceptions that have their own start, duration
 * and days. Quotas carry a goal for a shift id.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace BRIRAVIK.DataContracts.Oee
{
    [DataContract]
    public class NotifyUnitCompleteRequest
    {
        [DataMember]
        public string ShopCode { get; set; }

        [DataMember]
        public short MachineNumber { get; set; }

        [DataMember]
        public Guid? ComponentId { get; set; }
    }

    [DataContract]
    public class NotifyUnitCompleteResponse : ResponseBase
    {
    }

    /// <summary>
    /// Outcome fields shared by the Oee responses. Both bools default to false when not sent, and
    /// ResponseMessage stays null.
    /// </summary>
    [DataContract]
    public class ResponseBase
    {
        [DataMember]
        public bool AuthenticationFailed { get; set; }

        [DataMember]
        public bool TransactionFailed { get; set; }

        [DataMember]
        public string ResponseMessage { get; set; }
    }

    public class RetrieveMachineRequest
    {
        [DataMember]
        public string ShopCode { get; set; }

        [DataMember]
        public short MachineNumber { get; set; }

        /// <summary>
        /// ShiftId is a plain int with no nullable form, so 0 is sent when it is left unset.
        /// </summary>
        [DataMember]
        public int ShiftId { get; set; }
    }

    /// <summary>
    /// RunRateTime is nullable, so a null value stays distinct from a zero TimeSpan; the three
    /// Quota ints read as 0 when not sent.
    /// </summary>
    public class RetrieveMachineResponse : ResponseBase
    {
        [DataMember]
        public TimeSpan? RunRateTime { get; set; }

        [DataMember]
        public int QuotaGoal { get; set; }

        [DataMember]
        public int QuotaCount { get; set; }

        [DataMember]
        public int QuotaRate { get; set; }

        [DataMember]
        public bool Running { get; set; }
    }

    /// <summary>
    /// Has no members, so the request names no shop, machine or shift, and its response adds
    /// nothing to ResponseBase.
    /// </summary>
    public class RetrieveQuotaRequest
    {
    }

    public class RetrieveQuotaResponse : ResponseBase
    {
    }

    [DataContract]
    public class RetrieveRunRateRequest
    {
        [DataMember]
        public string ShopCode { get; set; }

        [DataMember]
        public short MachineNumber { get; set; }
    }

    /// <summary>
    /// InEffect is a separate flag; UnitTime and DueTime are non-nullable and read as zero when
    /// absent.
    /// </summary>
    [DataContract]
    public class RetrieveRunRateResponse : ResponseBase
    {
        [DataMember]
        public TimeSpan UnitTime { get; set; }

        [DataMember]
        public TimeSpan DueTime { get; set; }

        [DataMember]
        public bool InEffect { get; set; }
    }

    /// <summary>
    /// Goal is an int with no range check here, and Name and StoredProcedure are passed as
    /// unchecked strings.
    /// </summary>
    [DataContract]
    public class SetQuotaRequest
    {
        [DataMember]
        public int ShiftId { get; set; }

        [DataMember]
        public string ShopCode { get; set; }

        [DataMember]
        public short MachineNumber { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string StoredProcedure { get; set; }

        [DataMember]
        public int Goal { get; set; }
    }

    public class SetQuotaResponse : ResponseBase
    {
    }

    /// <summary>
    /// StartTime and EndTime are TimeSpans, and nothing here checks that StartTime comes before
    /// EndTime or that either is under a day. Days is a FlaggableDays bit set; for example, Monday
    /// | Friday is 2 + 32 = 34.
    /// </summary>
    [DataContract]
    public class SetRunRateRequest
    {
        [DataMember]
        public Guid RunRateId { get; set; }

        [DataMember]
        public string ShopCode { get; set; }

        [DataMember]
        public short MachineNumber { get; set; }

        [DataMember]
        public TimeSpan UnitTime { get; set; }

        [DataMember]
        public TimeSpan StartTime { get; set; }

        [DataMember]
        public TimeSpan EndTime { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public FlaggableDays Days { get; set; }

        /// <summary>
        /// After deserialization this may be null or empty.
        /// </summary>
        [DataMember]
        public List<RunRateException> Exceptions { get; set; }
    }

    [DataContract]
    public class SetRunRateResponse : ResponseBase
    {
    }

    /// <summary>
    /// The explicit backing fields change nothing on the wire, because DataMember sits on the
    /// properties and serialization goes through their accessors. Unlike SetRunRateRequest, which
    /// has a StartTime and an EndTime, this class holds a StartTime and a Duration.
    /// </summary>
    [DataContract]
    public class RunRateException
    {
        private TimeSpan _startTime, _duration;

        [DataMember]
        public TimeSpan StartTime { get => _startTime; set => _startTime = value; }
        [DataMember]
        public TimeSpan Duration { get => _duration; set => _duration = value; }

        [DataMember]
        public FlaggableDays Days { get; set; }

        [DataMember]
        public string Description { get; set; }
    }

    [DataContract]
    public class StartRunRateRequest
    {
        [DataMember]
        public string ShopCode { get; set; }

        [DataMember]
        public short MachineNumber { get; set; }

        /// <summary>
        /// ComponentId is nullable, so the request can be sent without one.
        /// </summary>
        [DataMember]
        public Guid? ComponentId { get; set; }
    }

    [DataContract]
    public class StartRunRateResponse : ResponseBase
    {
    }

    [DataContract]
    public class StopRunRateRequest
    {
        [DataMember]
        public string ShopCode { get; set; }

        [DataMember]
        public short MachineNumber { get; set; }
    }

    [DataContract]
    public class StopRunRateResponse : ResponseBase
    {
    }
}
