/*
 * Holds plain data for a catalog item's identifiers, images and browse ranks. AmazonImage splits
 * its link into a parent path and a file name when it is built, so that GetDownloadUrl can later
 * rebuild the link, with size tokens inserted before the extension if sizes are given.
 */
using System;
using System.IO;
using System.Text.Json;

namespace common.spapi
{
    public class AmazonIdentifier
    {
        public string type { get; protected set; } = "";
        public string value { get; protected set; } = "";

        public AmazonIdentifier(string _type, string _value)
        {
            type = _type;
            value = _value;
        }
    }

    public class AmazonImage
    {
        public string variant { get; protected set; } = "";
        public string link { get; protected set; } = "";
        public int height { get; set; }
        public int width { get; set; }

        public string UrlParent { get; protected set; } = "";
        public string UrlFile { get; protected set; } = "";

        public AmazonImage(string _variant, string _link)
        {
            variant = _variant.Trim();
            link = _link.Trim();

            UrlFile = Path.GetFileName(link);
            // Everything before the file name becomes the parent, and the next line trims its
            // trailing slash. For the link "a/b/x.jpg", UrlFile is "x.jpg" and UrlParent is "a/b".
            UrlParent = link.Substring(0, link.Length - UrlFile.Length);
            UrlParent = UrlParent.TrimEnd('/');
        }

        public string GetDownloadUrl(int _height = 0, int _width = 0)
        {
            string ret = "";

            // Sizes are applied only when both are positive; otherwise the stored file name is
            // used unchanged. A resized name always ends in .jpg, whatever the source extension
            // was.
            if (_height > 0 && _width > 0)
            {
                string file = Path.GetFileNameWithoutExtension(UrlFile);

                // For "a/b/x.jpg", (500, 500) gives "a/b/x._SL500_AA500_.jpg" and (500, 300) gives
                // "a/b/x._SY500_SX300_.jpg".
                if (_height == _width)
                {
                    // 正方形サイズ
                    ret = $"{UrlParent}/{file}._SL{_height}_AA{_height}_.jpg";
                }
                else
                {
                    // 長方形サイズ
                    ret = $"{UrlParent}/{file}._SY{_height}_SX{_width}_.jpg";
                }
            }
            else
            {
                // The trailing slash was trimmed from UrlParent in the constructor, so this join
                // has a single slash.
                ret = $"{UrlParent}/{UrlFile}";
            }
            return ret;
        }
    }

    public class AmazonBrowseClassification
    {
        public int rank { get; set; }
        public string title { get; set; } = "";
    }
}
