/*---------------------------------------------------
 * Funcoes genericas do integrador: configuracao por
 * empresa (integrador_nfse.xml na pasta de trabalho)
 * ---------------------------------------------------
 */

using System.Xml;

namespace Funcoes
{
    public static class FunGenericas
    {
        private const string ARQUIVO_CONFIGURACAO = "integrador_nfse.xml";

        /// <summary>
        /// Retorna o elemento empresa do CNPJ, ou null quando a empresa nao esta configurada
        /// </summary>
        private static XmlNode CarregaEmpresa(string psCnpj)
        {
            XmlDocument loXml = new XmlDocument();
            loXml.Load(ARQUIVO_CONFIGURACAO);
            foreach (XmlElement loEmpresa in loXml.DocumentElement.GetElementsByTagName("empresa"))
            {
                if (loEmpresa.GetAttribute("cnpj") == psCnpj)
                    return loEmpresa;
            }
            return null;
        }

        /// <summary>
        /// Valor da tag da empresa; "" quando ausente
        /// </summary>
        public static string CarregaTagIntegrador_nfse(string psCnpj, string psTag)
        {
            XmlNode loEmpresa = CarregaEmpresa(psCnpj);
            XmlNode loTag = loEmpresa == null ? null : loEmpresa[psTag];
            return loTag == null ? "" : loTag.InnerText;
        }

        /// <summary>
        /// Valor do complemento da empresa (nome comparado em minusculas); "" quando ausente
        /// </summary>
        public static string BuscaComplementosConfigurador(string psCnpj, string psNome)
        {
            XmlNode loEmpresa = CarregaEmpresa(psCnpj);
            if (loEmpresa == null)
                return "";
            foreach (XmlElement loComplemento in loEmpresa.SelectNodes("complemento"))
            {
                if (loComplemento.GetAttribute("nome").ToLower() == psNome.ToLower())
                    return loComplemento.InnerText.Trim();
            }
            return "";
        }

        public static string AlfaTamanhoMax(string psTexto, int piTamanho)
        {
            if (psTexto == null)
                return "";
            return psTexto.Length > piTamanho ? psTexto.Substring(0, piTamanho) : psTexto;
        }
    }
}
