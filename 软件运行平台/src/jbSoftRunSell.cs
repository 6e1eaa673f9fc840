/*
 * SOAP client for the platform's server. It has one operation that sends a command name and its
 * parameters as byte arrays. Both travel base64-encoded in document/literal XML, and the reply
 * comes back as a byte array.
 */
namespace 软件运行平台.jbSoftRunSell
{
    using System.Web.Services;
    using System.Web.Services.Description;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;

    /// <summary>
    /// Web-reference proxy of the platform's server: one SOAP operation, SendListen.
    /// </summary>
    [WebServiceBinding(Name = "ServiceSoap", Namespace = "http://tempuri.org/")]
    public class Service : SoapHttpClientProtocol
    {
        [SoapDocumentMethod("http://tempuri.org/SendListen", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("SendListenResult", DataType = "base64Binary")]
        public byte[] SendListen([XmlElement(DataType = "base64Binary")] byte[] cmdName, [XmlElement(DataType = "base64Binary")] byte[] paraValue)
        {
            // Invoke posts the wrapped request and returns the deserialized results. Element 0 is
            // the decoded SendListenResult.
            object[] results = this.Invoke("SendListen", new object[] { cmdName, paraValue });
            return (byte[])results[0];
        }
    }
}
