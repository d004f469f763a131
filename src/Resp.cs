/*
 * Defines the shapes XmlSerializer maps a capture response onto: a PidData root that holds a Resp
 * element and a Pid element, with Resp's values read from XML attributes. The serializer builds
 * each object through its parameterless constructor and then sets only what the XML contains. An
 * absent attribute therefore keeps its default, so a missing errCode stays "".
 */
using System;
using System.Xml;

using System.Xml.Serialization;

namespace ValviNor
{
    [XmlType("PidData")]
    public class PidData
    {
        public Resp Resp { get; set; }

        [XmlElement("Pid")]
        public String Pid { get; set; }
        public PidData()
        {
            Pid = "";
            this.Resp = new Resp();
        }

    }
    public class Resp
    {
        [XmlAttribute("errCode")]
        public String errCode { get; set; }

        [XmlAttribute("errInfo")]
        public String errInfo { get; set; }

        /// <summary>
        /// Fields and read-write properties are mixed here, and XmlSerializer maps public members
        /// of both kinds the same way.
        /// </summary>
        [XmlAttribute("fCount")]
        public String fCount = "0";

        /// <summary>
        /// The attribute name is the lowercase "ftype", so an attribute spelled "fType" would not
        /// match and this value would stay "".
        /// </summary>
        [XmlAttribute("ftype")]
        public String ftype = "";

        [XmlAttribute("iCount")]
        public String iCount { get; set; }
    
        [XmlAttribute("iType")]
        public String iType = "IIR";

        [XmlAttribute("pCount")]
        public String pCount = "0";
        
        [XmlAttribute("ts")]
        public String ts { get; set; }

        [XmlAttribute("nmPoints")]
        public String nmPoints { get; set; }

        [XmlAttribute("qScore")]
        public String qScore { get; set; }

        
         
        public Resp()
        {
            errCode = "";
            errInfo = "";
            fCount = "0";
            ts = "";
            nmPoints = "";
            qScore = "";
        }
    }
}
