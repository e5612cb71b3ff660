/*
 * Holds one favorite record: the link, the time it was added and two flags. It round-trips through
 * a "Fav" element that carries the link as its text and time, isadd and sync as attributes.
 */
using System;
using System.Xml.Linq;

namespace NewsLive.DataInformaton
{
    public class FavoritesInformation
    {
        /// <summary>
        /// 用户访问文章的URL地址
        /// </summary>
        public Uri Link;

        public bool Sync;
        public bool IsAdd;

        public DateTime addTime;

        public FavoritesInformation() { }

        public FavoritesInformation(XElement e)
        {
            // A null element leaves all fields at their defaults; a missing attribute throws,
            // because Attribute returns null.
            if (e != null)
            {
                Link = new Uri(e.Value);
                addTime = DateTime.Parse(e.Attribute("time").Value);
                IsAdd = Boolean.Parse(e.Attribute("isadd").Value);
                Sync = Boolean.Parse(e.Attribute("sync").Value);
            }
        }

        public XElement ToXElement()
        {
            // The attribute names must match those read in the XElement constructor.
            return new XElement("Fav", Link, new XAttribute("time", addTime), new XAttribute("isadd", IsAdd), new XAttribute("sync", Sync));
        }
    }
}
