/*
 * Result of saving a setting; it carries only the ResponseBase flags and message.
 */
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class SaveSettingResponse : ResponseBase
    {
    }
}
