namespace JaldeMex.Automation.SoMachineBasic.AutomaticTests
{
    using System;
    using System.CodeDom.Compiler;
    using System.Xml.Serialization;

    [GeneratedCodeAttribute("System.Xml", "4.0.30319.34234")]
    [SerializableAttribute()]
    [XmlTypeAttribute(AnonymousType = true, Namespace = "http://tempuri.org/TestParameters.xsd")]
    public enum ComConnectionConfigurationBaudRate
    {

        [XmlEnumAttribute("1200")]
        Item1200,

        [XmlEnumAttribute("2400")]
        Item2400,

        [XmlEnumAttribute("4800")]
        Item4800,

        [XmlEnumAttribute("9600")]
        Item9600,

        [XmlEnumAttribute("19200")]
        Item19200,

        [XmlEnumAttribute("38400")]
        Item38400,

        [XmlEnumAttribute("57600")]
        Item57600,

        [XmlEnumAttribute("115200")]
        Item115200,
    }

}
