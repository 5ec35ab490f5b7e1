/*---------------------------------------------------
 * STAND-IN for the municipal Equiplano e-NFS web service
 * (services/Enfs), which can't be reached from here.
 * An HttpListener answering the six SOAP 1.1 operations
 * of proxy_equiplano.Enfs with the Equiplano XML that the
 * plug-in reads, from state kept in memory while it runs.
 * Its error codes other than 8011 are its own.
 * Usage: mono EquiplanoWs.exe http://127.0.0.1:8085/
 * ---------------------------------------------------
 */

using System;
using System.Collections.Generic;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;

namespace EquiplanoWs
{
    public class ServicoEnfs
    {
        private const string NAMESPACE = "http://www.equiplano.com.br/esnfs";

        private class Nfse
        {
            public string Cnpj, NrLote, NrNfse, NrRps, NrEmissorRps, CdAutenticacao, DtEmissao, DtCancelamento;
        }

        private readonly List<Nfse> goNotas = new List<Nfse>();
        private readonly HttpListener goListener = new HttpListener();
        private int giProtocolo = 0;

        public static void Main(string[] args)
        {
            new ServicoEnfs().Inicia(args[0]);
            Console.WriteLine("EquiplanoWs atendendo em " + args[0] + " (Ctrl+C para parar)");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Inicia(string psPrefixo)
        {
            goListener.Prefixes.Add(psPrefixo);
            goListener.Start();
            new Thread(Atende) { IsBackground = true }.Start();
        }

        public void Para()
        {
            goListener.Close();
        }

        private void Atende()
        {
            while (true)
            {
                HttpListenerContext loContexto;
                try
                {
                    loContexto = goListener.GetContext();
                }
                catch (Exception)
                {
                    return; // parado
                }
                XmlDocument loSoap = new XmlDocument();
                loSoap.Load(loContexto.Request.InputStream);
                XmlNode loOperacao = loSoap.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/")[0].FirstChild;
                string lsRetorno = Processa(loOperacao.LocalName, loSoap.GetElementsByTagName("xml", "*")[0].InnerText);

                byte[] lbResposta = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                    + "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body>"
                    + "<ns:" + loOperacao.LocalName + "Response xmlns:ns=\"http://services.enfsws.es\"><ns:return>" + SecurityElement.Escape(lsRetorno)
                    + "</ns:return></ns:" + loOperacao.LocalName + "Response></soapenv:Body></soapenv:Envelope>");
                loContexto.Response.ContentType = "text/xml; charset=utf-8";
                loContexto.Response.OutputStream.Write(lbResposta, 0, lbResposta.Length);
                loContexto.Response.Close();
            }
        }

        /// <summary>
        /// Atende uma operacao: psXml e o XML da Equiplano enviado no parametro xml
        /// </summary>
        public string Processa(string psOperacao, string psXml)
        {
            XmlDocument loXml = new XmlDocument();
            loXml.LoadXml(psXml);
            string lsRaiz = loXml.DocumentElement.LocalName.Replace("Envio", "Resposta");

            if (!AssinaturaValida(loXml))
                return Erro(lsRaiz, "9001", "Assinatura ausente ou invalida");

            lock (goNotas)
            {
                string lsCnpj = Valor(loXml, "cnpj");
                List<Nfse> loNotas;
                switch (psOperacao)
                {
                    case "esRecepcionarLoteRps":
                        return RecepcionaLote(loXml, lsRaiz);

                    case "esConsultarLoteRps":
                    case "esConsultarSituacaoLoteRps":
                        string lsLote = Valor(loXml, "nrLoteRps");
                        loNotas = goNotas.FindAll(n => n.Cnpj == lsCnpj && n.NrLote == lsLote);
                        if (loNotas.Count == 0)
                            return Erro(lsRaiz, "9002", "Lote " + lsLote + " nao encontrado");
                        if (psOperacao == "esConsultarSituacaoLoteRps")
                            return Resposta(lsRaiz, "<nrLoteRps>" + lsLote + "</nrLoteRps><stLote>4</stLote>");
                        return Resposta(lsRaiz, "<listaNfse>" + string.Concat(loNotas.ConvertAll(NfseXml)) + "</listaNfse>");

                    case "esConsultarNfsePorRps":
                        string lsRps = Valor(loXml, "nrRps");
                        string lsEmissor = Valor(loXml, "nrEmissorRps");
                        loNotas = goNotas.FindAll(n => n.Cnpj == lsCnpj && n.NrRps == lsRps && n.NrEmissorRps == lsEmissor);
                        if (loNotas.Count == 0)
                            return Erro(lsRaiz, "9003", "RPS " + lsRps + " nao encontrado");
                        return Resposta(lsRaiz, NfseXml(loNotas[0]));

                    case "esConsultarNfse":
                    case "esCancelarNfse":
                        string lsNfse = Valor(loXml, "nrNfse");
                        loNotas = goNotas.FindAll(n => n.Cnpj == lsCnpj && n.NrNfse == lsNfse);
                        if (loNotas.Count == 0)
                            return Erro(lsRaiz, "9004", "NFS-e " + lsNfse + " nao encontrada");
                        if (psOperacao == "esConsultarNfse")
                            return Resposta(lsRaiz, "<listaNfse>" + NfseXml(loNotas[0]) + "</listaNfse>");
                        if (loNotas[0].DtCancelamento != null)
                            return Erro(lsRaiz, "9005", "NFS-e " + lsNfse + " ja cancelada");
                        loNotas[0].DtCancelamento = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                        return Resposta(lsRaiz, "<sucesso><dtCancelamento>" + loNotas[0].DtCancelamento + "</dtCancelamento></sucesso>");
                }
            }
            return Erro(lsRaiz, "9000", "Operacao desconhecida: " + psOperacao);
        }

        private string RecepcionaLote(XmlDocument poXml, string psRaiz)
        {
            string lsCnpj = Valor(poXml, "nrCnpj");
            string lsLote = Valor(poXml, "nrLote");
            XmlNodeList loListaRps = poXml.GetElementsByTagName("rps");
            foreach (XmlElement loRps in loListaRps)
            {
                if (goNotas.Exists(n => n.Cnpj == lsCnpj && n.NrRps == loRps["nrRps"].InnerText && n.NrEmissorRps == loRps["nrEmissorRps"].InnerText))
                    return Erro(psRaiz, "8011", "RPS " + loRps["nrRps"].InnerText + " ja informado");
            }

            string lsAgora = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            foreach (XmlElement loRps in loListaRps)
            {
                Nfse loNota = new Nfse
                {
                    Cnpj = lsCnpj,
                    NrLote = lsLote,
                    NrNfse = (goNotas.FindAll(n => n.Cnpj == lsCnpj).Count + 1).ToString(),
                    NrRps = loRps["nrRps"].InnerText,
                    NrEmissorRps = loRps["nrEmissorRps"].InnerText,
                    DtEmissao = lsAgora
                };
                byte[] lbHash = SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(lsCnpj + loNota.NrNfse + loNota.NrRps + loRps["vlTotalRps"].InnerText + lsAgora));
                loNota.CdAutenticacao = BitConverter.ToString(lbHash).Replace("-", "").Substring(0, 16);
                goNotas.Add(loNota);
            }
            giProtocolo++;
            return Resposta(psRaiz, "<protocolo><nrLote>" + lsLote + "</nrLote><nrProtocolo>" + giProtocolo
                + "</nrProtocolo><dtRecebimento>" + lsAgora + "</dtRecebimento></protocolo>");
        }

        private static bool AssinaturaValida(XmlDocument poXml)
        {
            XmlNodeList loAssinaturas = poXml.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (loAssinaturas.Count == 0)
                return false;
            try
            {
                SignedXml loSignedXml = new SignedXml(poXml);
                loSignedXml.LoadXml((XmlElement)loAssinaturas[0]);
                return loSignedXml.CheckSignature();
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        private static string Valor(XmlDocument poXml, string psTag)
        {
            XmlNode loNo = poXml.GetElementsByTagName(psTag)[0];
            return loNo == null ? null : loNo.InnerText;
        }

        private static string NfseXml(Nfse poNota)
        {
            return "<nfse><nrNfse>" + poNota.NrNfse + "</nrNfse><cdAutenticacao>" + poNota.CdAutenticacao
                + "</cdAutenticacao><dtEmissaoNfs>" + poNota.DtEmissao + "</dtEmissaoNfs><nrRps>" + poNota.NrRps
                + "</nrRps><nrEmissorRps>" + poNota.NrEmissorRps + "</nrEmissorRps></nfse>";
        }

        private static string Resposta(string psRaiz, string psCorpo)
        {
            return "<es:" + psRaiz + " xmlns:es=\"" + NAMESPACE + "\">" + psCorpo + "</es:" + psRaiz + ">";
        }

        private static string Erro(string psRaiz, string psCodigo, string psMensagem)
        {
            return Resposta(psRaiz, "<listaErros><erro><cdMensagem>" + psCodigo + "</cdMensagem><dsMensagem>"
                + SecurityElement.Escape(psMensagem) + "</dsMensagem></erro></listaErros>");
        }
    }
}
