/*
 * Turns one byte block into an XML document, reporting failures by event.
 */
using ForwardContracts;
using System;
using System.Xml;


namespace SplitterPlugin.StreamProcessor
{
    internal interface IXmlGetter
    {
        XmlDocument GetXml(byte[] data);

        event EventHandler<PosErrorEventArgs> OnPosError;
    }
}
