/*
 * Names the counter kinds; Unknown is first, so it is 0 and the type's default, and every value is
 * an EnumMember of the contract.
 */
using System.Runtime.Serialization;

namespace braravex.w7p.mtsbalance
{
    [DataContract]
    public enum CounterTypeEnum
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        Balance,
        [EnumMember]
        Minutes,
        [EnumMember]
        SMS,
        [EnumMember]
        MMS,
        [EnumMember]
        Data,
        [EnumMember]
        Service,
        [EnumMember]
        Money,
    }
}
