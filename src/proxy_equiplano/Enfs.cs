/*---------------------------------------------------
 * Referencia web do servico e-NFS da Equiplano
 * (cliente SOAP 1.1, como o wsdl.exe o gera)
 * ---------------------------------------------------
 */

using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace proxy_equiplano
{
    /// <summary>
    /// SOAP 1.1 client for six operations. The class sets no Url, so the caller assigns the
    /// inherited Url property before any call. Every method takes the version number and the XML
    /// document as plain strings. The document therefore travels as escaped element text, and the
    /// reply comes back as one string that must be parsed again.
    /// </summary>
    [WebServiceBinding(Name = "EnfsSoap11Binding", Namespace = "http://services.enfsws.es")]
    public class Enfs : SoapHttpClientProtocol
    {
        /// <summary>
        /// Wrapped literal style: the body holds an esRecepcionarLoteRps element in the
        /// services.enfsws.es namespace, with children nrVersaoXml and xml, and is sent with
        /// SOAPAction urn:esRecepcionarLoteRps. IsNullable makes a null argument go out as an
        /// xsi:nil element instead of being left out.
        /// </summary>
        [SoapDocumentMethod("urn:esRecepcionarLoteRps", RequestNamespace = "http://services.enfsws.es", ResponseNamespace = "http://services.enfsws.es", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", IsNullable = true)]
        public string esRecepcionarLoteRps([XmlElement(IsNullable = true)] string nrVersaoXml, [XmlElement(IsNullable = true)] string xml)
        {
            // Invoke returns the reply's values as an array. Index 0 is the text of the return
            // element, which is null when the service sends it as nil.
            return (string)Invoke("esRecepcionarLoteRps", new object[] { nrVersaoXml, xml })[0];
        }

        /// <summary>
        /// Same shape as esRecepcionarLoteRps. Only the operation name, the SOAPAction and the
        /// wrapper element differ, and the same holds for the methods below.
        /// </summary>
        [SoapDocumentMethod("urn:esConsultarLoteRps", RequestNamespace = "http://services.enfsws.es", ResponseNamespace = "http://services.enfsws.es", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", IsNullable = true)]
        public string esConsultarLoteRps([XmlElement(IsNullable = true)] string nrVersaoXml, [XmlElement(IsNullable = true)] string xml)
        {
            return (string)Invoke("esConsultarLoteRps", new object[] { nrVersaoXml, xml })[0];
        }

        [SoapDocumentMethod("urn:esConsultarNfsePorRps", RequestNamespace = "http://services.enfsws.es", ResponseNamespace = "http://services.enfsws.es", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", IsNullable = true)]
        public string esConsultarNfsePorRps([XmlElement(IsNullable = true)] string nrVersaoXml, [XmlElement(IsNullable = true)] string xml)
        {
            return (string)Invoke("esConsultarNfsePorRps", new object[] { nrVersaoXml, xml })[0];
        }

        [SoapDocumentMethod("urn:esConsultarNfse", RequestNamespace = "http://services.enfsws.es", ResponseNamespace = "http://services.enfsws.es", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", IsNullable = true)]
        public string esConsultarNfse([XmlElement(IsNullable = true)] string nrVersaoXml, [XmlElement(IsNullable = true)] string xml)
        {
            return (string)Invoke("esConsultarNfse", new object[] { nrVersaoXml, xml })[0];
        }

        [SoapDocumentMethod("urn:esCancelarNfse", RequestNamespace = "http://services.enfsws.es", ResponseNamespace = "http://services.enfsws.es", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", IsNullable = true)]
        public string esCancelarNfse([XmlElement(IsNullable = true)] string nrVersaoXml, [XmlElement(IsNullable = true)] string xml)
        {
            return (string)Invoke("esCancelarNfse", new object[] { nrVersaoXml, xml })[0];
        }

        /// <summary>
        /// Sends the same two strings as the lot query above but names the
        /// esConsultarSituacaoLoteRps operation, so the service can answer it apart from
        /// esConsultarLoteRps.
        /// </summary>
        [SoapDocumentMethod("urn:esConsultarSituacaoLoteRps", RequestNamespace = "http://services.enfsws.es", ResponseNamespace = "http://services.enfsws.es", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", IsNullable = true)]
        public string esConsultarSituacaoLoteRps([XmlElement(IsNullable = true)] string nrVersaoXml, [XmlElement(IsNullable = true)] string xml)
        {
            return (string)Invoke("esConsultarSituacaoLoteRps", new object[] { nrVersaoXml, xml })[0];
        }
    }
}
