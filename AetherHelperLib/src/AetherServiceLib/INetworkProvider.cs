/*
 * Declares the serializable shapes for an account's quota figures, a user profile that nests those
 * figures, and one file or folder entry. As in the other contracts of this namespace, DataMember
 * is placed on the private fields. The underscored field names, such as quota_info, client_mtime
 * and mime_type, are therefore the serialized member names, and the properties simply wrap them.
 * All three classes share one contract namespace.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace AetherServiceLib
{
    [DataContract(Namespace = "http://www.pocketcloud.com/companion/2013/04")]
    public class IDropboxQuotaInformation
    {
        /// <summary>
        /// The counts are unsigned 64-bit values, so they cannot hold a negative number, and each
        /// is zero when nothing sets it.
        /// </summary>
        [DataMember]
        private ulong normal = 0;
        public ulong Normal
        {
            get { return normal; }
            set { normal = value; }
        }

        [DataMember]
        private ulong shared = 0;
        public ulong Shared
        {
            get { return shared; }
            set { shared = value; }
        }

        [DataMember]
        private ulong quota = 0;
        public ulong Quota
        {
            get { return quota; }
            set { quota = value; }
        }
    }

    [DataContract(Namespace = "http://www.pocketcloud.com/companion/2013/04")]
    public class IDropboxProfile
    {
        [DataMember]
        private string referral_link;
        public string Referral_link
        {
            get { return referral_link; }
            set { referral_link = value; }
        }

        [DataMember]
        private string display_name;
        public string Display_name
        {
            get { return display_name; }
            set { display_name = value; }
        }

        [DataMember]
        private ulong uid = 0;
        public ulong Uid
        {
            get { return uid; }
            set { uid = value; }
        }

        [DataMember]
        private string country;
        public string Country
        {
            get { return country; }
            set { country = value; }
        }

        /// <summary>
        /// This is a nested contract that stays null when the incoming data has no quota_info
        /// member, so check it before reading Quota_info.Normal.
        /// </summary>
        [DataMember]
        private IDropboxQuotaInformation quota_info;
        public IDropboxQuotaInformation Quota_info
        {
            get { return quota_info; }
            set { quota_info = value; }
        }
    }

    [DataContract(Namespace = "http://www.pocketcloud.com/companion/2013/04")]
    public class IDropboxFileEntry
    {
        /// <summary>
        /// Size holds a text form while Bytes holds the count itself; they are separate members and
        /// nothing here keeps them in step.
        /// </summary>
        [DataMember]
        private string size;
        public string Size
        {
            get { return size; }
            set { size = value; }
        }

        [DataMember]
        private ulong bytes = 0;
        public ulong Bytes
        {
            get { return bytes; }
            set { bytes = value; }
        }

        [DataMember]
        private bool thumb_exists = false;
        public bool Thumb_exists
        {
            get { return thumb_exists; }
            set { thumb_exists = value; }
        }

        /// <summary>
        /// Rev is a string and Revision is an int; each is kept and serialized on its own.
        /// </summary>
        [DataMember]
        private string rev;
        public string Rev
        {
            get { return rev; }
            set { rev = value; }
        }

        /// <summary>
        /// DateTime is a value type, so an unset timestamp reads as DateTime.MinValue rather than
        /// null; the same holds for client_mtime.
        /// </summary>
        [DataMember]
        private DateTime modified;
        public DateTime Modified
        {
            get { return modified; }
            set { modified = value; }
        }

        [DataMember]
        private DateTime client_mtime;
        public DateTime Client_mtime
        {
            get { return client_mtime; }
            set { client_mtime = value; }
        }

        /// <summary>
        /// The path is stored and serialized exactly as given, with no normalization here.
        /// </summary>
        [DataMember]
        private string path;
        public string Path
        {
            get { return path; }
            set { path = value; }
        }

        /// <summary>
        /// It reads as false when the data carries no is_dir member.
        /// </summary>
        [DataMember]
        private bool is_dir = false;
        public bool Is_dir
        {
            get { return is_dir; }
            set { is_dir = value; }
        }

        [DataMember]
        private string icon;
        public string Icon
        {
            get { return icon; }
            set { icon = value; }
        }

        [DataMember]
        private string root;
        public string Root
        {
            get { return root; }
            set { root = value; }
        }

        [DataMember]
        private string mime_type;
        public string Mime_type
        {
            get { return mime_type; }
            set { mime_type = value; }
        }

        [DataMember]
        private int revision = 0;
        public int Revision
        {
            get { return revision; }
            set { revision = value; }
        }
    }
}
