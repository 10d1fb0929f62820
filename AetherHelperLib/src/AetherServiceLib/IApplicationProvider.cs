/*
 * Declares three serializable data contracts: an application version with its type, a client
 * operating-system version with service-pack, architecture, platform, suite-mask and NLA fields,
 * and a remote-wakeup state that pairs a companion key with a sleeping flag. DataMember sits on
 * the private fields, so the serialized member names are the field names, such as
 * servicepack_major or is_sleeping, and not the property names. The properties only read and write
 * those fields. All three use one contract namespace, and both ends must share it for the data to
 * deserialize.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace AetherServiceLib
{
    [DataContract(Namespace = "http://www.pocketcloud.com/companion/2013/04")]
    public class IApplicationVersion
    {
        /// <summary>
        /// Renaming this field changes the serialized member name and breaks data exchanged with
        /// the other end, even though the Major property stays the same.
        /// </summary>
        [DataMember]
        private int major = 0;
        public int Major
        {
            get { return major; }
            set { major = value; }
        }
        [DataMember]
        private int minor = 0;
        public int Minor
        {
            get { return minor; }
            set { minor = value; }
        }
        [DataMember]
        private int build = 0;
        public int Build
        {
            get { return build; }
            set { build = value; }
        }
        [DataMember]
        private IApplicationType type;
        public IApplicationType Type
        {
            get { return type; }
            set { type = value; }
        }
    }

    [DataContract(Namespace = "http://www.pocketcloud.com/companion/2013/04")]
    public class IClientOSVersion
    {
        [DataMember]
        private int major = 0;
        public int Major
        {
            get { return major; }
            set { major = value; }
        }
        [DataMember]
        private int minor = 0;
        public int Minor
        {
            get { return minor; }
            set { minor = value; }
        }
        [DataMember]
        private int build = 0;
        public int Build
        {
            get { return build; }
            set { build = value; }
        }
        [DataMember]
        private int servicepack_major = 0;
        public int ServicePackMajor
        {
            get { return servicepack_major; }
            set { servicepack_major = value; }
        }
        [DataMember]
        private int servicepack_minor = 0;
        public int ServicePackMinor
        {
            get { return servicepack_minor; }
            set { servicepack_minor = value; }
        }
        [DataMember]
        private int architecture = 0;
        public int Architecture
        {
            get { return architecture; }
            set { architecture = value; }
        }
        [DataMember]
        private int platformid = 0;
        public int PlatformId
        {
            get { return platformid; }
            set { platformid = value; }
        }
        /// <summary>
        /// This is serialized as suitmask, the field's spelling, while code reads it through
        /// SuiteMask.
        /// </summary>
        [DataMember]
        private int suitmask = 0;
        public int SuiteMask
        {
            get { return suitmask; }
            set { suitmask = value; }
        }
        [DataMember]
        private int nlaenabled = 0;
        public int NlaEnabled
        {
            get { return nlaenabled; }
            set { nlaenabled = value; }
        }
    }

    [DataContract(Namespace = "http://www.pocketcloud.com/companion/2013/04")]
    public class RemoteWakeupState
    {
        /// <summary>
        /// It stays null until set, and a null key is still serialized as a null member.
        /// </summary>
        [DataMember]
        private string companion_key;
        public string CompanionKey
        {
            get { return companion_key; }
            set { companion_key = value; }
        }

        [DataMember]
        private bool is_sleeping;
        public bool isSleeping
        {
            get { return is_sleeping; }
            set { is_sleeping = value; }
        }
    }
}
