/*
 * Holds the expires, upload_id and offset values of a chunked-upload response and fills them from
 * JSON text by plain string splitting, not a JSON parser. Decode cuts the text into key/value
 * pieces, cleans each side with Purify, and succeeds only when all three keys appear exactly once.
 */
using System;
using System.Linq;

namespace Dropbox
{
    class UploadChunkedFileRsp
    {
        /* rsp sample
         * {
            "upload_id": "<upload_id>", 
            "offset": 4194304
        }
        */ 

        // Expires  The amount of time this upload_id is valid for. 
        // upload_id
        // offset   The number of bytes that have been accepted so far. This value is always equal to the length of the other chunks so far.

        public string expires;
        public string upload_id;
        public int offset;

        public static bool Decode(string jsonText, ref UploadChunkedFileRsp rsp)
        {
            /*
             * Return blob looks like below:
             * "{\"expires\": \"Mon, 28 Sep 2015 06:22:46 +0000\", \"upload_id\": \"<upload_id>\", \"offset\": 4194304}"
             * 
             */


            String[] fields = jsonText.Split(new string[] { "\"," }, StringSplitOptions.RemoveEmptyEntries);
            // For the sample, splitting on quote-comma leaves three pieces, ending with '
            // "offset": 4194304}'. The comma inside the expires value survives because no quote
            // comes before it. Any other piece count returns false.
            if (3 != fields.Count())
            {
                return false;
            }
            int expires_count = 0;
            int upload_id_count = 0;
            int offset_count = 0;
            for (int i=0;i <fields.Count() ; i++)
            {
                String[] keyValue = fields[i].Split(new string[] { ": " }, StringSplitOptions.RemoveEmptyEntries);
                if (2 != keyValue.Count())
                {
                    return false;
                }

                string key = keyValue[0];
                string value = keyValue[1];

                if (!Purify(ref key) || !Purify(ref value))
                {
                    return false;
                }
                else if (key.CompareTo("expires") == 0)
                {
                    rsp.expires = value;
                    expires_count++;
                }
                else if (key.CompareTo("upload_id") == 0)
                {
                    rsp.upload_id = value;
                    upload_id_count++;
                }
                else if (key.CompareTo("offset") == 0)
                {
                    // Convert.ToInt32 is not guarded, so a non-numeric offset, or one above
                    // Int32.MaxValue, throws out of Decode instead of returning false.
                    rsp.offset = System.Convert.ToInt32(value);
                    offset_count++;
                }
            }

            // Keys may come in any order. An unknown key is skipped but leaves some count at zero,
            // so the check fails, and fields already set on rsp keep their new values.
            if (1 == expires_count && 1 == upload_id_count && 1 == offset_count)
            {
                return true;
            }

            return false;
        }

        private static bool Purify(ref string input)
        {
            int start = input.IndexOf('\"');
            if (-1 == start)
            {
                // Unquoted text such as the offset value " 4194304}" loses its spaces and closing
                // brace, leaving "4194304".
                input = input.Replace(" ", "");
                input = input.Replace("}", "");
                return true;
            }

            int end = input.LastIndexOf('\"');
            // 过滤错误的数据
            if ( (start == end) || (-1 == end))
            {
                // A value like the expires one has a single quote, so end moves to the string's
                // end and everything after that quote is kept.
                end = input.Length;
            }

            input = input.Substring(start + 1, end - start - 1);
            return true;
        }
    }
}
