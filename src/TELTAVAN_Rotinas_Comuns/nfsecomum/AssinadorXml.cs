/*---------------------------------------------------
 * Assinatura XML-DSig (enveloped) com o certificado A1
 * ---------------------------------------------------
 */

using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace nfsecomum
{
    public static class AssinadorXml
    {
        /// <summary>
        /// Assina o documento inteiro (Reference URI ""). A ds:Signature fica depois do elemento psTag,
        /// no mesmo pai, ou no fim do elemento raiz quando psTag e null.
        /// psAtributoId e psUri nao sao usados: o XML da Equiplano nao tem atributos Id.
        /// </summary>
        public static void AssinaXML(X509Certificate2 pCertificado, string psTag, string psAtributoId, string psUri, ref XmlDocument pXmlDoc)
        {
            Log.WriteLine("Assinando XML...");

            SignedXml loSignedXml = new SignedXml(pXmlDoc);
            loSignedXml.SigningKey = pCertificado.GetRSAPrivateKey();

            Reference loReference = new Reference("");
            loReference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            loReference.AddTransform(new XmlDsigC14NTransform());
            loSignedXml.AddReference(loReference);

            KeyInfo loKeyInfo = new KeyInfo();
            loKeyInfo.AddClause(new KeyInfoX509Data(pCertificado));
            loSignedXml.KeyInfo = loKeyInfo;

            loSignedXml.ComputeSignature();
            XmlNode loAssinatura = pXmlDoc.ImportNode(loSignedXml.GetXml(), true);

            XmlNode loTag = psTag == null ? null : pXmlDoc.GetElementsByTagName(psTag)[0];
            if (loTag == null)
                pXmlDoc.DocumentElement.AppendChild(loAssinatura);
            else
                loTag.ParentNode.InsertAfter(loAssinatura, loTag);

            Log.WriteLine("XML assinado.");
        }
    }
}
