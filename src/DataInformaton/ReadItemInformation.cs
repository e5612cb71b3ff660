/*
 * Records one read item, its link and the time it was recorded. It round-trips through a "Read"
 * element with the link as text and the time as an attribute.
 */
using System;
using System.Xml.Linq;

namespace NewsLive.DataInformaton
{
    public class ReadItemInformation
    {
        /// <summary>
        /// 用户访问文章的URL地址
        /// </summary>
        public Uri Link;

        /// <summary>
        /// 记录添加时间
        /// </summary>
        public DateTime addTime;

        public ReadItemInformation() { }

        public ReadItemInformation(XElement e)
        {
            // A null element leaves the defaults; a missing time attribute throws.
            if (e != null)
            {
                Link = new Uri(e.Value);
                addTime = DateTime.Parse(e.Attribute("time").Value);
            }
        }

        public XElement ToXElement()
        {
            return new XElement("Read", Link, new XAttribute("time", addTime));
        }
    }
}
