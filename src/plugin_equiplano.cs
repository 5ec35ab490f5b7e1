/*
 * Translates the program's service-invoice operations into requests for one municipal SOAP service
 * and turns its replies back into the response XML the caller expects. Most public operations
 * follow the same path: a Monta* method builds the request by string concatenation, the text is
 * parsed and signed when a certificate is given, the Enfs proxy sends it, and a Converte* method
 * rewrites the reply. The Converte* methods share one way of turning listaErros entries into
 * MensagemRetorno elements. Two instance fields carry state from conversion to saving. The
 * converters set the note number, and the consult and cancel operations then store the raw reply
 * under that number when it is non-empty. Sending a lot calls Entidade.Carrega before the request
 * builder looks up the entity id with Entidade.Pesquisa.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Web.Services.Protocols;
using System.Xml;

using nfsecomum;
using nfsetipos;
using proxy_equiplano;

namespace plugins
{
    /// <summary>
    /// Implements IPluginSolucao; every public entry point takes the request object, the endpoint
    /// URL and an optional certificate, and hands its result back through a ref string instead of a
    /// return value.
    /// </summary>
    public class plugin_equiplano : IPluginSolucao
    {
        /// <summary>
        /// Value reported by Versao; VERSAO below is only appended to log lines.
        /// </summary>
        private const string VERSAONOVA = "7";
        private const string VERSAO = "v7 13/06/2023";
        private const string NAMESPACE = "http://www.equiplano.com.br/esnfs";
        /// <summary>
        /// Passed unchanged as the first argument of every proxy call, ahead of the request XML.
        /// </summary>
        private const string CABECALHO = "1";
        /// <summary>
        /// Raw reply text of the most recent consult or cancel call, kept so it can be written to
        /// disk after it has been converted.
        /// </summary>
        private string gsXmlPrefeitura = "";
        /// <summary>
        /// Note number picked up while converting a reply; the operations save the raw reply only
        /// when this is non-empty. ConverteNfse sets it to the last nrNfse it reads, and the cancel
        /// conversion sets it from the requested number.
        /// </summary>
        private string gsNumeroNota = "";

        /// <summary>
        /// Returns the short version string through the ref parameter.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Fills both ref strings with fixed endpoints; the homologation one carries a WSDL query
        /// while the production one points straight at the service.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "https://www.esnfs.com.br:8444/enfsws/services/Enfs";
            homologacao = "https://www.esnfs.com.br:9444/homologacaows/services/Enfs?wsdl";
        }

        /// <summary>
        /// Server certificate callback: it accepts the connection only when the TLS stack reported
        /// no policy errors, so an untrusted chain or a host-name mismatch fails the call. It logs
        /// the certificate name first, which dereferences certificate.
        /// </summary>
        private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			Log.WriteLine("Validando certificado: " + certificate.GetName());
			return sslPolicyErrors == SslPolicyErrors.None;
		}

		#region Nfse
		/// <summary>
		/// Sends a lot of RPS: it builds the request, signs it, posts it and converts the reply
		/// into the response document, using the caller's lot number as protocol.
		/// </summary>
		public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
		{
			Log.WriteLine("plugin_equiplano BeltaroEnviarLoteRps " + VERSAO);

			// Loaded before MontaXmlEnvio, which calls Entidade.Pesquisa for the entity id on each
			// RPS.
			Entidade.Carrega();
			string sXml = MontaXmlEnvio(envio);
			Log.WriteLine("ENVIO \r\n" + sXml);

			XmlDocument xmldoc = new XmlDocument();
			// Parsing the concatenated request here rejects malformed text with an exception
			// before anything is sent.
			xmldoc.LoadXml(sXml);

            if (certificado != null)
			{
				Log.WriteLine("certificado versao: " + certificado.Version);
				Log.WriteLine("certificado expira: " + certificado.GetExpirationDateString());
				// The lot request passes "lote" as the second argument, while the other operations
				// pass null in that position.
				AssinadorXml.AssinaXML(certificado, "lote", null, null, ref xmldoc);
			}
			// Read back from the document whether or not it was signed. XmlDocument drops
			// insignificant whitespace by default, so the indentation and line breaks written by
			// MontaXmlEnvio are lost here.
			sXml = xmldoc.OuterXml;
			Log.WriteLine("ENVIO assinado\r\n" + sXml);

            Enfs proxy = new Enfs
            {
                Url = url
            };
            // Only https URLs get the validation callback and the client certificate.
            // ServicePointManager.ServerCertificateValidationCallback is process-wide, so the
            // assignment also applies to other HTTPS requests made through that stack.
            if (url.StartsWith("https"))
			{
				ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
                proxy.ClientCertificates.Add(certificado);
            }

            // Synchronous SOAP call; a transport or SOAP fault reaches the caller as an exception
            // and leaves resposta untouched.
            string xmlResp = proxy.esRecepcionarLoteRps(CABECALHO, sXml);

			Log.WriteLine("RESPOSTA\r\n" + xmlResp);

			// The Protocolo of the response is the caller's lot number. MontaXmlConsultarLote
			// later sends Protocolo back as nrLoteRps, so the two match.
			resposta = ConverteEnviarLoteRpsResposta(envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote, xmlResp);
		}

		public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
		{
			Log.WriteLine("plugin_equiplano BeltaroEnviarLoteRpsSincrono " + VERSAO);

			resposta = Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
		}
		#endregion

		#region ConsultarLoteRps
		/// <summary>
		/// Queries a lot by the protocol returned at submission and converts any notes it lists.
		/// When the conversion found a note number, the raw reply is saved under the issuer's
		/// CpfCnpj.
		/// </summary>
		public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
		{
			Log.WriteLine("plugin_equiplano BeltaroConsultarLoteRps " + VERSAO);

			string sXml = MontaXmlConsultarLote(envio);
			Log.WriteLine("ENVIO \r\n" + sXml);

			XmlDocument xmldoc = new XmlDocument();
			xmldoc.LoadXml(sXml);

			// Unlike lot submission, the document is re-serialised only when it was signed, so an
			// unsigned request keeps its original formatting.
			if (certificado != null)
			{
				AssinadorXml.AssinaXML(certificado, null, null, null, ref xmldoc);
				sXml = xmldoc.OuterXml;
				Log.WriteLine("ENVIO assinado\r\n " + sXml);
			}

            Enfs proxy = new Enfs
            {
                Url = url
            };
            if (url.StartsWith("https"))
			{
				ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
                proxy.ClientCertificates.Add(certificado);
            }

            string xmlResp = proxy.esConsultarLoteRps(CABECALHO, sXml);

			Log.WriteLine("RESPOSTA\r\n" + xmlResp);

			// Stored before conversion so that the save below writes the unconverted reply.
			gsXmlPrefeitura = xmlResp;

			resposta = ConverteConsultarLoteRpsResposta(xmlResp);

			// gsNumeroNota is filled by ConverteNfse while the reply is converted; a reply without
			// notes does not assign it.
			if (gsNumeroNota != "")
			{
				GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
			}
		}

		#endregion

		#region ConsultarNfseRps
		/// <summary>
		/// Looks up the note issued for one RPS number; the reply is converted from the single note
		/// held in the response element.
		/// </summary>
		public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
		{
			Log.WriteLine("plugin_equiplano BeltaroConsultarNfseRps " + VERSAO);

			string sXml = MontaXmlConsultarRPS(envio);
			Log.WriteLine("ENVIO \r\n" + sXml);

			XmlDocument xmldoc = new XmlDocument();
			xmldoc.LoadXml(sXml);
			if (certificado != null)
			{
				AssinadorXml.AssinaXML(certificado, null, null, null, ref xmldoc);
				sXml = xmldoc.OuterXml;
				Log.WriteLine("ENVIO assinado\r\n " + sXml);
			}

            Enfs proxy = new Enfs
            {
                Url = url
            };
            if (url.StartsWith("https"))
			{
				ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
                proxy.ClientCertificates.Add(certificado);
            }

            string xmlResp = proxy.esConsultarNfsePorRps(CABECALHO, sXml);

			Log.WriteLine("RESPOSTA\r\n" + xmlResp);

			gsXmlPrefeitura = xmlResp;

			// ConverteConsultarNfseRpsResposta handles a null reply itself and returns a code 99
			// message instead of throwing.
			resposta = ConverteConsultarNfseRpsResposta(xmlResp);

			if (gsNumeroNota != "")
			{
				GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
			}
		}
		#endregion

		#region ConsultarNfse
		/// <summary>
		/// Queries notes by range. MontaXmlConsultarNFSe sends only the final number of the range,
		/// and only the first note in the reply is converted.
		/// </summary>
		public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
		{
			Log.WriteLine("plugin_equiplano BeltaroConsultarNfse " + VERSAO);

			string sXml = MontaXmlConsultarNFSe(envio);
			Log.WriteLine("ENVIO \r\n" + sXml);

			XmlDocument xmldoc = new XmlDocument();
			xmldoc.LoadXml(sXml);
			if (certificado != null)
			{
				AssinadorXml.AssinaXML(certificado, null, null, null, ref xmldoc);
				sXml = xmldoc.OuterXml;
				Log.WriteLine("ENVIO assinado\r\n " + sXml);
			}

            Enfs proxy = new Enfs
            {
                Url = url
            };
            if (url.StartsWith("https"))
			{
				ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
                proxy.ClientCertificates.Add(certificado);
            }

            string xmlResp = proxy.esConsultarNfse(CABECALHO, sXml);

			Log.WriteLine("RESPOSTA\r\n" + xmlResp);

			gsXmlPrefeitura = xmlResp;

			resposta = ConverteConsultarNfseResposta(xmlResp);

			if (gsNumeroNota != "")
			{
				GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
			}
		}
		#endregion

		#region CancelarNfse
		/// <summary>
		/// Cancels one note. The request carries the number reduced by FormataNumeroNota and the
		/// cancellation code. On success the conversion sets gsNumeroNota, so the raw reply is
		/// saved through the cancellation store.
		/// </summary>
		public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
		{
			Log.WriteLine("plugin_equiplano BeltaroCancelarNfse " + VERSAO);

			string sXml = MontaXmlCancelarNFSe(envio);
			Log.WriteLine("ENVIO \r\n" + sXml);

			XmlDocument xmldoc = new XmlDocument();
			xmldoc.LoadXml(sXml);
			if (certificado != null)
			{
				AssinadorXml.AssinaXML(certificado, null, null, null, ref xmldoc);
				sXml = xmldoc.OuterXml;
				Log.WriteLine("ENVIO assinado\r\n " + sXml);
			}

            Enfs proxy = new Enfs
            {
                Url = url
            };
            if (url.StartsWith("https"))
			{
				ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
                proxy.ClientCertificates.Add(certificado);
            }

            string xmlResp = proxy.esCancelarNfse(CABECALHO, sXml);

			Log.WriteLine("RESPOSTA\r\n" + xmlResp);

			gsXmlPrefeitura = xmlResp;

			// The unformatted note number is passed in; ConverteCancelarNfseResposta formats it
			// only on the success path.
			resposta = ConverteCancelarNfseResposta(xmlResp, envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);

			if (gsNumeroNota != "")
			{
				// Saved with GravaXmlPrefeituraCancelamento instead of the consult variant, keyed
				// by the CpfCnpj from the cancellation request.
				GravaXmlPrefeitura.GravaXmlPrefeituraCancelamento(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
			}
		}
		#endregion

		#region ConsultarSituacaoLoteRps
		/// <summary>
		/// Same flow as the public operations, but it returns the converted text directly. That
		/// text is either an error document or the text of the second child of the response
		/// element.
		/// </summary>
		private string ConsultarSituacaoLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado)
		{
			Log.WriteLine("plugin_equiplano BeltaroConsultarSituacaoLoteRps " + VERSAO);

			string sXml = MontaXmlConsultarSituacaoLote(envio);
			Log.WriteLine("ENVIO \r\n" + sXml);

			XmlDocument xmldoc = new XmlDocument();
			xmldoc.LoadXml(sXml);
			if (certificado != null)
			{
				AssinadorXml.AssinaXML(certificado, null, null, null, ref xmldoc);
				sXml = xmldoc.OuterXml;
				Log.WriteLine("ENVIO assinado\r\n " + sXml);
			}

            Enfs proxy = new Enfs
            {
                Url = url
            };
            if (url.StartsWith("https"))
			{
				ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
                proxy.ClientCertificates.Add(certificado);
            }

            string xmlResp = proxy.esConsultarSituacaoLoteRps(CABECALHO, sXml);

			Log.WriteLine("RESPOSTA\r\n" + xmlResp);

			return ConverteConsultarSituacaoLoteResposta(xmlResp);
		}
		#endregion

		#region Conversao de respostas
		/// <summary>
		/// Turns the submission reply into the response document. Any listaErros entry produces a
		/// message list; otherwise the protocolo block supplies the lot number and the receipt
		/// date.
		/// </summary>
		private string ConverteEnviarLoteRpsResposta(string psNumeroLote, string psXmlResp)
		{
			String sRetorno = "";

			XmlDocument xmldoc = new XmlDocument();
			xmldoc.LoadXml(psXmlResp);

			// Matched by local name in any namespace ("*"), so the reply's prefixes do not matter;
			// every converter uses the same lookup.
			XmlNodeList listaErrosElemList = xmldoc.GetElementsByTagName("listaErros", "*");

			if (listaErrosElemList != null && listaErrosElemList.Count > 0)
			{
				for (int i = 0; i < listaErrosElemList.Count; i++)
				{
					// Each child of listaErros must hold the code as its first child and the
					// message as its second. A child with fewer nodes makes Item return null, and
					// the InnerText access then throws.
					foreach (XmlNode no in listaErrosElemList[i].ChildNodes)
					{
						// Code 8011 is reported as E10; every other code is copied as received.
						if (no.ChildNodes.Item(0).InnerText == "8011")
						{
							sRetorno += "<MensagemRetorno><Codigo>E10</Codigo><Mensagem>" + no.ChildNodes.Item(1).InnerText + "</Mensagem></MensagemRetorno>";
						}
						else
							sRetorno += "<MensagemRetorno><Codigo>" + no.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" + no.ChildNodes.Item(1).InnerText + "</Mensagem></MensagemRetorno>";
					}
				}
				return "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + sRetorno
					+ "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
			}
			else
			{
				// Only the first protocolo element is read. Child names not listed below are
				// ignored, and missing ones stay empty.
				XmlNodeList listaNumeroProtocolo = xmldoc.GetElementsByTagName("protocolo", "*");
				string sNrLote = "";
				string sDtRecebimento = "";
				string sNrProtocolo = "";
				if (listaNumeroProtocolo != null && listaNumeroProtocolo.Count > 0)
				{
					foreach (XmlNode no in listaNumeroProtocolo[0].ChildNodes)
					{
						if (no.LocalName.Equals("nrLote"))
							sNrLote = no.InnerText;
						else if (no.LocalName.Equals("dtRecebimento"))
							sDtRecebimento = no.InnerText;
						else if (no.LocalName.Equals("nrProtocolo"))
							sNrProtocolo = no.InnerText;
					}
				}
				// NumeroLote and DataRecebimento come from the reply, while Protocolo is the lot
				// number the caller sent.
				return "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" + sNrLote
					+ "</NumeroLote><DataRecebimento>" + sDtRecebimento
					+ "</DataRecebimento><Protocolo>" + psNumeroLote + "</Protocolo></EnviarLoteRpsResposta>";
			}
		}

		/// <summary>
		/// Converts a lot query. Errors become a message list with Situacao 3, raised to 2 when any
		/// code is one of the four checked below. With no errors, each child of listaNfse is
		/// converted and Situacao is 4. Anything else yields the literal "erro".
		/// </summary>
		public string ConverteConsultarLoteRpsResposta(string psXmlResp)
		{
			String sRetorno = "";

			XmlDocument xmldoc = new XmlDocument();
			xmldoc.LoadXml(psXmlResp);

			XmlNodeList errList = xmldoc.GetElementsByTagName("listaErros", "*");

			String sSituacao = "3";
			if (errList != null && errList.Count > 0)
			{
				for (int i = 0; i < errList.Count; i++)
				{
					foreach (XmlNode no in errList[i].ChildNodes)
					{
						// Example: a reply with errors 1105 and 9000 gives Situacao 2, and one
						// with only 9000 keeps 3. The value is only ever raised, so a single
						// matching code decides it.
						if (no.ChildNodes.Item(0).InnerText == "1105" || no.ChildNodes.Item(0).InnerText == "8003" || no.ChildNodes.Item(0).InnerText == "8005" || no.ChildNodes.Item(0).InnerText == "1604") { sSituacao = "2"; }
						sRetorno += "<MensagemRetorno><Codigo>" + no.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" + no.ChildNodes.Item(1).InnerText + "</Mensagem></MensagemRetorno>";
					}
				}
				return "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>" + sSituacao
					+ "</Situacao><ListaMensagemRetorno>" + sRetorno
					+ "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
			}
			else
			{
				XmlNodeList listaNfse = xmldoc.GetElementsByTagName("listaNfse", "*");
				if (listaNfse != null && listaNfse.Count > 0 && listaNfse[0].HasChildNodes)
				{
					// Index i selects the i-th child of the first listaNfse. Each call also
					// overwrites gsNumeroNota, so the last note's number is the one used for
					// saving.
					for (int i = 0; i < listaNfse[0].ChildNodes.Count; i++)
						sRetorno += ConverteNfse(listaNfse[0], i);
					return "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao><ListaNfse>" + sRetorno + "</ListaNfse></ConsultarLoteRpsResposta>";
				}
				else
					return "erro";
			}
		}

		/// <summary>
		/// Same error handling as the lot query, but 1604 is not among the checked codes, and the
		/// error document reuses the ConsultarLoteRpsResposta root.
		/// </summary>
		public string ConverteConsultarSituacaoLoteResposta(string psXmlResp)
		{
			String sRetorno = "";

			XmlDocument xmldoc = new XmlDocument();
			xmldoc.LoadXml(psXmlResp);

			XmlNodeList errList = xmldoc.GetElementsByTagName("listaErros", "*");

			String sSituacao = "3";
			if (errList != null && errList.Count > 0)
			{
				for (int i = 0; i < errList.Count; i++)
				{
					foreach (XmlNode no in errList[i].ChildNodes)
					{
						if (no.ChildNodes.Item(0).InnerText == "1105" || no.ChildNodes.Item(0).InnerText == "8003" || no.ChildNodes.Item(0).InnerText == "8005") { sSituacao = "2"; }
						sRetorno += "<MensagemRetorno><Codigo>" + no.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" + no.ChildNodes.Item(1).InnerText + "</Mensagem></MensagemRetorno>";
					}
				}
				return "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>" + sSituacao
					+ "</Situacao><ListaMensagemRetorno>" + sRetorno
					+ "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
			}
			else
			{
				// On success this returns the text of the second child of the response element,
				// not XML. With a single child the indexer returns null and the InnerText access
				// throws.
				XmlNodeList listaResposta = xmldoc.GetElementsByTagName("esConsultarSituacaoLoteRpsResposta", "*");
				if (listaResposta != null && listaResposta.Count > 0 && listaResposta[0].HasChildNodes)
				{ return listaResposta[0].ChildNodes[1].InnerText; }
				else
					return "erro";
			}
		}

		/// <summary>
		/// The null check covers a missing reply from the proxy; an empty string still reaches
		/// LoadXml, which throws.
		/// </summary>
		public string ConverteConsultarNfseRpsResposta(string psXmlResp)
		{
			String sRetorno = "";

			if (psXmlResp == null)
			{
				return "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>99</Codigo><Mensagem>Retorno da prefeitura em branco</Mensagem></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
			}

			XmlDocument xmldoc = new XmlDocument();
			xmldoc.LoadXml(psXmlResp);

			XmlNodeList listaErros = xmldoc.GetElementsByTagName("listaErros", "*");

			if (listaErros != null && listaErros.Count > 0)
			{
				for (int i = 0; i < listaErros.Count; i++)
				{
					foreach (XmlNode no in listaErros[i].ChildNodes)
					{
						sRetorno += "<MensagemRetorno><Codigo>" + no.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" + no.ChildNodes.Item(1).InnerText + "</Mensagem></MensagemRetorno>";
					}
				}
				return "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>"
					+ sRetorno + "</ListaMensagemRetorno></ConsultarNfseRpsResposta>";
			}
			else
			{
				// Success is detected by the response element itself; ConverteNfse then reads its
				// first child as the note.
				XmlNodeList listaNfse = xmldoc.GetElementsByTagName("esConsultarNfsePorRpsResposta", "*");
				if (listaNfse != null && listaNfse.Count > 0 && listaNfse[0].HasChildNodes)
				{
                    // This success document and the cancellation one begin with an XML
                    // declaration; the other converters emit none.
                    return "<?xml version=\"1.0\"?>"
                          + "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
                          + ConverteNfse(listaNfse[0])
						  + "</ConsultarNfseRpsResposta>";
				}
				else
					return "erro";
			}
		}

		/// <summary>
		/// Both error and success documents use the ConsultarNfseFaixaResposta root. Only the first
		/// child of listaNfse is converted, because ConverteNfse is called with its default index
		/// 0.
		/// </summary>
		public string ConverteConsultarNfseResposta(string psXmlResp)
		{
			String sRetorno = "";

			XmlDocument xmldoc = new XmlDocument();
			xmldoc.LoadXml(psXmlResp);

			XmlNodeList errList = xmldoc.GetElementsByTagName("listaErros", "*");

			if (errList != null && errList.Count > 0)
			{
				for (int i = 0; i < errList.Count; i++)
				{
					foreach (XmlNode no in errList[i].ChildNodes)
					{
						sRetorno += "<MensagemRetorno><Codigo>" + no.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" + no.ChildNodes.Item(1).InnerText + "</Mensagem></MensagemRetorno>";
					}
				}
				return "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>"
					+ sRetorno + "</ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
			}
			else
			{
				XmlNodeList listaNfse = xmldoc.GetElementsByTagName("listaNfse", "*");
				if (listaNfse != null && listaNfse.Count > 0 && listaNfse[0].HasChildNodes)
				{ return "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaNfse>" + ConverteNfse(listaNfse[0]) + "</ListaNfse></ConsultarNfseFaixaResposta>"; }
				else
					return "erro";
			}
		}

		/// <summary>
		/// Success requires a sucesso element with children. Only dtCancelamento is taken from the
		/// reply and placed in DataHora; the rest of the confirmation is built from fixed literals.
		/// </summary>
		public string ConverteCancelarNfseResposta(string psXmlResp, string psNumero)
		{
			String sRetorno = "";

			XmlDocument xmldoc = new XmlDocument();
			xmldoc.LoadXml(psXmlResp);

			XmlNodeList errList = xmldoc.GetElementsByTagName("listaErros", "*");

			if (errList != null && errList.Count > 0)
			{
				for (int i = 0; i < errList.Count; i++)
				{
					foreach (XmlNode no in errList[i].ChildNodes)
					{
						sRetorno += "<MensagemRetorno><Codigo>" + no.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" + no.ChildNodes.Item(1).InnerText + "</Mensagem></MensagemRetorno>";
					}
				}
				return "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>"
					+ sRetorno + "</ListaMensagemRetorno></CancelarNfseResposta>";
			}
			else
			{
				XmlNodeList listaSucesso = xmldoc.GetElementsByTagName("sucesso", "*");
				if (listaSucesso != null && listaSucesso.Count > 0 && listaSucesso[0].HasChildNodes)
				{
					String sData = "";
					// The first dtCancelamento anywhere in the reply is used; without one,
					// DataHora is empty.
					XmlNodeList listaData = xmldoc.GetElementsByTagName("dtCancelamento", "*");
					if (listaData != null && listaData.Count > 0) sData = listaData[0].InnerText;

					// Assigned only on success, which is what lets BeltaroCancelarNfse save the
					// reply. Example: "000100000042" becomes "42".
					gsNumeroNota = FormataNumeroNota(psNumero);

					return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>"+
                    "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><RetCancelamento><NfseCancelamento versao=\"2.01\"><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>00</Numero><CpfCnpj><Cnpj>00000000000000</Cnpj></CpfCnpj><InscricaoMunicipal>0</InscricaoMunicipal><CodigoMunicipio>0</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento></Pedido><DataHora>" + sData + "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento></CancelarNfseResposta>";
				}
				else
					return "erro";
			}
		}

		/// <summary>
		/// Builds one CompNfse from the child at piIndice of the given node, matching fields by
		/// local name. The emission date fills DataEmissao, the RPS date and Competencia, while
		/// Tipo and Status are fixed.
		/// </summary>
		private string ConverteNfse(XmlNode nfse, int piIndice = 0)
		{
			String sNumero = "";
			String sVerificacao = "";
			String sNrRps = "";
			String sDtEmissao = "";
			String sSerieRps = "";
			// Enumerating an XmlNode walks its children. An index past the end yields null, and
			// the foreach then throws.
			foreach (XmlNode no in nfse.ChildNodes[piIndice]) {
                if (no.LocalName.Equals("nrNfse")) {
                  sNumero = no.InnerText;
                  // Every converted note overwrites the shared field.
                  gsNumeroNota = sNumero;
                }
                if (no.LocalName.Equals("cdAutenticacao")) {
                  sVerificacao = no.InnerText;
                }
                if (no.LocalName.Equals("nrRps")) sNrRps = no.InnerText;
                if (no.LocalName.Equals("dtEmissaoNfs")) sDtEmissao = no.InnerText;
                // nrEmissorRps is reported as the RPS series; the lot request always sends 1
                // there.
                if (no.LocalName.Equals("nrEmissorRps")) sSerieRps = no.InnerText;
            }
            return "<CompNfse><Nfse><InfNfse><Numero>" + sNumero + "</Numero><CodigoVerificacao>" + sVerificacao
					+ "</CodigoVerificacao><DataEmissao>" + sDtEmissao + "</DataEmissao>"
					+ "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + sNrRps + "</Numero>"
					+ "<Serie>" + sSerieRps + "</Serie><Tipo>1</Tipo></IdentificacaoRps>"
					+ "<DataEmissao>" + sDtEmissao + "</DataEmissao> <Status>0</Status></Rps>"
					+ "<Competencia>" + sDtEmissao + "</Competencia> </InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";
		}
		#endregion

		/// <summary>
		/// Builds the lot request by string concatenation, with one rps block per index up to
		/// QuantidadeRps. Services come from the ComplementoServicos entries whose number and
		/// series match each RPS.
		/// </summary>
		private string MontaXmlEnvio(BeltaroEnviarLoteRpsEnvio orig)
		{
			string sXml = "";
			string telefone = "";
			string email = "";
			string tipoDocTomador = "";

			// QuantidadeRps drives the loop, so ListaRps and ComplementoRps must hold at least
			// that many entries.
			for (int i = 0; i < orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps; i++)
			{
				tcInfDeclaracaoPrestacaoServico rps = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
				// Reset for each RPS so one taker's contact lines do not carry over to the next.
				// tipoDocTomador is not reset, but it is reassigned whenever a taker exists and is
				// read only within that case.
				email = ""; telefone = "";
				if (rps.Tomador != null)
				{
					// Document type: a CNPJ gives 2; otherwise state EX gives 3 and any other
					// state gives 1. Endereco must be non-null on the non-CNPJ path.
					if ((rps.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName).ToString().Equals("Cnpj"))
					{ tipoDocTomador = "2"; }
					else
					{
                        if (rps.Tomador.Endereco.Uf == "EX")
                        {
                          tipoDocTomador = "3";
                        }
                        else { tipoDocTomador = "1"; }
                    }
					if (rps.Tomador.Contato != null)
					{
						// Blank or whitespace-only values emit no element; other values are
						// escaped with SecurityElement.Escape before insertion.
						if (rps.Tomador.Contato.Email != null && !rps.Tomador.Contato.Email.Trim().Equals("")) email = "        <dsEmail>" + SecurityElement.Escape(rps.Tomador.Contato.Email) + "</dsEmail>\r\n";
						if (rps.Tomador.Contato.Telefone != null && !rps.Tomador.Contato.Telefone.Trim().Equals("")) telefone = "        <nrTelefone>" + SecurityElement.Escape(rps.Tomador.Contato.Telefone) + "</nrTelefone>\r\n";
					}
				}

				string vlIssRetido = "";
				// The ISS value goes into retencoes only when IssRetido is 1. ToString uses the
				// current culture, so the comma replacement turns 12,50 into 12.50.
				if (rps.Servico.IssRetido == 1)
					vlIssRetido = "        <vlIss>" + rps.Servico.Valores.ValorIss.ToString().Replace(",", ".") + "</vlIss>\r\n";

                decimal vlAliqCofins = 0;
                decimal vlAliqCsll = 0;
                decimal vlAliqInss = 0;
                decimal vlAliqIrrf = 0;
                decimal vlAliqPis = 0;
				// Rates are percentages of the service value: ValorCofins 30 on ValorServicos 1000
				// gives 3, written later as 3.00. With a zero service value all rates stay 0,
				// which avoids dividing by zero.
				if (rps.Servico.Valores.ValorServicos != 0)
				{
					vlAliqCofins = rps.Servico.Valores.ValorCofins * 100 / rps.Servico.Valores.ValorServicos;
					vlAliqCsll = rps.Servico.Valores.ValorCsll * 100 / rps.Servico.Valores.ValorServicos;
					vlAliqInss = rps.Servico.Valores.ValorInss * 100 / rps.Servico.Valores.ValorServicos;
					vlAliqIrrf = rps.Servico.Valores.ValorIr * 100 / rps.Servico.Valores.ValorServicos;
					vlAliqPis = rps.Servico.Valores.ValorPis * 100 / rps.Servico.Valores.ValorServicos;
				}

				// The entity id is looked up by the issuer's municipality code from the lot
				// complement.
				string numEntidade = Entidade.Pesquisa(orig.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio);
				// Rewritten on every RPS iteration, so the file named after the issuer's CpfCnpj
				// ends up holding the entity id. The relative path resolves against the current
				// directory, and StreamWriter throws if the lotes folder does not exist.
				StreamWriter arqLote = new StreamWriter("lotes\\" + rps.Prestador.CpfCnpj.Item);
				arqLote.WriteLine(numEntidade);
				arqLote.Close();

				string tpTributacao = "1";
				// Example: issuer and service in the same municipality with ValorIss 0 end as 3,
				// because the ISS check runs last and overrides both location cases.
				if (orig.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio == rps.Servico.CodigoMunicipio)
				{
					tpTributacao = "1"; // tributado no municipio
				}
				else
				{ tpTributacao = "2"; } // tributado fora do municipio
				if (rps.Servico.Valores.ValorIss == 0)
				{
					tpTributacao = "3"; // servicos isento de iss
				}

				// The header is written once, on the first RPS, and takes that RPS's Simples
				// Nacional flag for the whole lot.
				if (i == 0)
					sXml = "<?xml version=\"1.0\"?>\r\n" +
						"<es:enviarLoteRpsEnvio xmlns:es=\"http://www.equiplano.com.br/esnfs\"\r\n" +
						"                       xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"\r\n" +
						"                       xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"\r\n" +
						"                       xmlns=\"http://www.equiplano.com.br/esnfs\">\r\n" +
						"<lote xmlns=\"\">\r\n" +
						"  <nrLote>" + orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote + "</nrLote>\r\n" +
						"  <qtRps>" + orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps + "</qtRps>\r\n" +
						"  <nrVersaoXml>1</nrVersaoXml>\r\n" +
						"  <prestador>\r\n" +
						"    <nrCnpj>" + orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "</nrCnpj>\r\n" +
						"    <nrInscricaoMunicipal>" + orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal + "</nrInscricaoMunicipal>\r\n" +
						"    <isOptanteSimplesNacional>" + rps.OptanteSimplesNacional + "</isOptanteSimplesNacional>\r\n" +
						"    <idEntidade>" + numEntidade + "</idEntidade>\r\n" +
						"  </prestador>\r\n" +
						"  <listaRps>\r\n";
				// Int32.Parse drops leading zeros ("0015" becomes 15) and throws on non-numeric
				// numbers. The emitter is fixed at 1, and the date format carries no time zone.
				sXml += "    <rps>\r\n" +
						"      <nrRps>" + Int32.Parse(rps.Rps.IdentificacaoRps.Numero) + "</nrRps>\r\n" +
						"      <nrEmissorRps>1</nrEmissorRps>\r\n" +
						"      <dtEmissaoRps>" + rps.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss") + "</dtEmissaoRps>\r\n" +
						"      <stRps>1</stRps>\r\n" +
						"      <tpTributacao>" + tpTributacao + "</tpTributacao>\r\n" +
						"      <isIssRetido>" + rps.Servico.IssRetido + "</isIssRetido>\r\n";

				if (rps.Tomador != null)
				{
					sXml += "      <tomador>\r\n"
						+ "        <documento>\r\n"
						+ "            <nrDocumento>" + SecurityElement.Escape(rps.Tomador.IdentificacaoTomador.CpfCnpj.Item) + "</nrDocumento>\r\n"
						+ "            <tpDocumento>" + tipoDocTomador + "</tpDocumento>\r\n";
					// Foreign takers repeat the document number in dsDocumentoEstrangeiro. Further
					// down they send the city name from ComplementoRps instead of the city code
					// and state.
					if (tipoDocTomador == "3")
					{
						sXml += "            <dsDocumentoEstrangeiro>" + SecurityElement.Escape(rps.Tomador.IdentificacaoTomador.CpfCnpj.Item) + "</dsDocumentoEstrangeiro>\r\n";
					}
					sXml += "        </documento>\r\n";
					if (rps.Tomador.RazaoSocial != null)
						sXml += "        <nmTomador>" + SecurityElement.Escape(rps.Tomador.RazaoSocial) + "</nmTomador>\r\n";
					sXml += email;
					if (rps.Tomador.IdentificacaoTomador.InscricaoMunicipal != null)
						sXml += "        <nrInscricaoEstadual>" + SecurityElement.Escape(rps.Tomador.IdentificacaoTomador.InscricaoMunicipal) + "</nrInscricaoEstadual>\r\n";
					sXml += "        <dsEndereco>" + SecurityElement.Escape(Funcoes.FunGenericas.AlfaTamanhoMax(rps.Tomador.Endereco.Endereco, 40)) + "</dsEndereco>\r\n";
					if (rps.Tomador.Endereco.Numero != null)
						sXml += "        <nrEndereco>" + SecurityElement.Escape(rps.Tomador.Endereco.Numero) + "</nrEndereco>\r\n";
					if (rps.Tomador.Endereco.Complemento != null)
						sXml += "        <dsComplemento>" + SecurityElement.Escape(rps.Tomador.Endereco.Complemento) + "</dsComplemento>\r\n";
					if (rps.Tomador.Endereco.Bairro != null)
						sXml += "        <nmBairro>" + SecurityElement.Escape(Funcoes.FunGenericas.AlfaTamanhoMax(rps.Tomador.Endereco.Bairro,25)) + "</nmBairro>\r\n";
					if (!tipoDocTomador.Equals("3"))
					{
						sXml += "        <nrCidadeIbge>" + rps.Tomador.Endereco.CodigoMunicipio + "</nrCidadeIbge>\r\n";
						if (rps.Tomador.Endereco.Uf != null)
							sXml += "        <nmUf>" + SecurityElement.Escape(rps.Tomador.Endereco.Uf) + "</nmUf>\r\n";
					}
					else
					{
						sXml += "        <nmCidadeEstrangeira>" + SecurityElement.Escape(orig.ComplementoRps[i].NomeMunicipioTomador) + "</nmCidadeEstrangeira>\r\n";
					}
					// Defaults to Brasil; a complement named NomePais overrides it, and when there
					// are several such entries the last one wins.
					string Pais = "Brasil";
					if (orig.ComplementoRps[i].Complemento != null)
					{
						for (int ii = 0; ii < orig.ComplementoRps[i].Complemento.Length; ii++)
						{
							if (orig.ComplementoRps[i].Complemento[ii].Nome == "NomePais")
							{
								Pais = orig.ComplementoRps[i].Complemento[ii].Valor;
							}
						}
					}
					sXml += "        <nmPais>" + SecurityElement.Escape(Pais) + "</nmPais>\r\n";
					// Cep is written even when null: SecurityElement.Escape returns null for null,
					// and concatenation turns that into an empty element.
					sXml += "        <nrCep>" + SecurityElement.Escape(rps.Tomador.Endereco.Cep) + "</nrCep>\r\n"
						 + telefone + "      </tomador>\r\n";
				}

				sXml += "      <listaServicos>\r\n";

				string itemServico = "";
				string subItemServico = "";
				string[] partesItemServico;


				// When the configurator complement for the issuer's CpfCnpj equals "sim", the item
				// code is taken from the RPS service instead of the matching ComplementoServicos
				// entry.
				string obterListaServicoAbrasf = Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "obterListaServiçoAbrasf".ToLower().Trim());
				for (int j = 0; j < orig.ComplementoServicos.Length; j++)
				{
					// A service belongs to this RPS when both its number and series match. Every
					// matching entry yields one servico element, and an RPS with no match sends an
					// empty listaServicos.
					if (orig.ComplementoServicos[j].IdentificacaoRps.Numero == orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero && orig.ComplementoServicos[j].IdentificacaoRps.Serie == orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie)
					{
						itemServico = orig.ComplementoServicos[j].Servico.ItemListaServico;
						if (obterListaServicoAbrasf.Equals("sim"))
						{
							itemServico = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.ItemListaServico;
						}
						// Codes without a dot are split after two characters, so 0107 becomes
						// 01.07 and then item 01 with sub-item 07; Substring needs at least four
						// characters here. A code with more than one dot is sent whole with an
						// empty sub-item.
						if (!itemServico.Contains("."))
						{
							itemServico = itemServico.Substring(0, 2) + "." + itemServico.Substring(2, 2);
						}
						subItemServico = "";
						partesItemServico = itemServico.Split('.');
						if (partesItemServico.Length == 2)
						{
							itemServico = partesItemServico[0];
							subItemServico = partesItemServico[1];
						}

						// The calculation base is the service value itself, and amounts get the
						// same culture-to-dot conversion used elsewhere.
						sXml += "        <servico>\r\n"
							+ "          <nrServicoItem>" + itemServico + "</nrServicoItem>\r\n"
							+ "          <nrServicoSubItem>" + subItemServico + "</nrServicoSubItem>\r\n"
							+ "          <vlServico>" + orig.ComplementoServicos[j].Servico.Valores.ValorServicos.ToString().Replace(",", ".") + "</vlServico>\r\n"
							+ "          <vlAliquota>" + orig.ComplementoServicos[j].Servico.Valores.Aliquota.ToString().Replace(",", ".") + "</vlAliquota>\r\n"
							+ "          <vlBaseCalculo>" + orig.ComplementoServicos[j].Servico.Valores.ValorServicos.ToString().Replace(",", ".") + "</vlBaseCalculo>\r\n"
							+ "          <vlIssServico>" + orig.ComplementoServicos[j].Servico.Valores.ValorIss.ToString().Replace(",", ".") + "</vlIssServico>\r\n"
							+ "          <dsDiscriminacaoServico>" + SecurityElement.Escape(orig.ComplementoServicos[j].Servico.Discriminacao) + "</dsDiscriminacaoServico>\r\n"
							+ "        </servico>\r\n";
					}
				}

				// Example: ValorServicos 1000 with no discounts, INSS 11, PIS 6.50 and COFINS 30
				// with both Specified flags set, and retained ISS 50, gives 1000 - 11 - 6.50 - 30
				// - 50 = 902.50. INSS is always subtracted; the other federal taxes only when
				// their Specified flag is set.
				decimal vlLiquido = rps.Servico.Valores.ValorServicos - rps.Servico.Valores.DescontoCondicionado - rps.Servico.Valores.DescontoIncondicionado - rps.Servico.Valores.ValorInss;
				if (rps.Servico.Valores.ValorPisSpecified)
				{
					vlLiquido -= rps.Servico.Valores.ValorPis;
				}
				if (rps.Servico.Valores.ValorCofinsSpecified)
				{
					vlLiquido -= rps.Servico.Valores.ValorCofins;
				}
				if (rps.Servico.Valores.ValorIrSpecified)
				{
					vlLiquido -= rps.Servico.Valores.ValorIr;
				}
				if (rps.Servico.Valores.ValorCsllSpecified)
				{
					vlLiquido -= rps.Servico.Valores.ValorCsll;
				}
				if (rps.Servico.IssRetido == 1)
				{
					vlLiquido -= rps.Servico.Valores.ValorIss;
				}

				// vlTotalRps is the service value less both discounts. The retencoes block reports
				// every tax value regardless of the Specified flags, and rates are formatted with
				// #0.00 before the comma replacement.
				sXml += "      </listaServicos>\r\n      "
					+ "<vlTotalRps>" + (rps.Servico.Valores.ValorServicos
					- rps.Servico.Valores.DescontoCondicionado - rps.Servico.Valores.DescontoIncondicionado).ToString().Replace(",", ".") + "</vlTotalRps>\r\n"
					+ "      <vlLiquidoRps>" + vlLiquido.ToString().Replace(",", ".") + "</vlLiquidoRps>\r\n"
					+ "      <retencoes>\r\n        <vlCofins>" + rps.Servico.Valores.ValorCofins.ToString().Replace(",", ".") + "</vlCofins>\r\n"
					+ "        <vlCsll>" + rps.Servico.Valores.ValorCsll.ToString().Replace(",", ".") + "</vlCsll>\r\n"
					+ "        <vlInss>" + rps.Servico.Valores.ValorInss.ToString().Replace(",", ".") + "</vlInss>\r\n"
					+ "        <vlIrrf>" + rps.Servico.Valores.ValorIr.ToString().Replace(",", ".") + "</vlIrrf>\r\n"
					+ "        <vlPis>" + rps.Servico.Valores.ValorPis.ToString().Replace(",", ".") + "</vlPis>\r\n"
					+ vlIssRetido
					+ "        <vlAliquotaCofins>" + vlAliqCofins.ToString("#0.00").Replace(",", ".") + "</vlAliquotaCofins>\r\n"
					+ "        <vlAliquotaCsll>" + vlAliqCsll.ToString("#0.00").Replace(",", ".") + "</vlAliquotaCsll>\r\n"
					+ "        <vlAliquotaInss>" + vlAliqInss.ToString("#0.00").Replace(",", ".") + "</vlAliquotaInss>\r\n"
					+ "        <vlAliquotaIrrf>" + vlAliqIrrf.ToString("#0.00").Replace(",", ".") + "</vlAliquotaIrrf>\r\n"
					+ "        <vlAliquotaPis>" + vlAliqPis.ToString("#0.00").Replace(",", ".") + "</vlAliquotaPis>\r\n"
					+ "      </retencoes>\r\n"
					+ "    </rps>\r\n";
			}
			// Closing tags are appended after the loop and complete the header that was opened on
			// the first RPS.
			sXml += "  </listaRps>\r\n"
				+ "</lote>\r\n"
				+ "</es:enviarLoteRpsEnvio>\r\n";

			return sXml;
		}

		/// <summary>
		/// Sends the lot protocol as nrLoteRps. idEntidade comes from Entidade.Pesquisa keyed by
		/// the issuer's CpfCnpj, the same string MontaXmlEnvio uses as the file name.
		/// </summary>
		private string MontaXmlConsultarLote(BeltaroConsultarLoteRpsEnvio orig)
		{
			string sXml = "<?xml version=\"1.0\"?>\r\n" +
"<es:esConsultarLoteRpsEnvio xmlns:es=\"http://www.equiplano.com.br/esnfs\"\r\n" +
"                            xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"\r\n" +
"                            xsi:schemaLocation=\"http://www.equiplano.com.br/enfs esConsultarLoteRpsEnvio_v01.xsd\">\r\n" +
"<prestador>\r\n" +
"  <nrInscricaoMunicipal>" + orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal + "</nrInscricaoMunicipal>\r\n" +
"  <cnpj>" + orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "</cnpj>\r\n" +
"  <idEntidade>" + Entidade.Pesquisa(orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item) + "</idEntidade>\r\n" +
"</prestador>\r\n" +
"<nrLoteRps>" + orig.ConsultarLoteRpsEnvio.Protocolo + "</nrLoteRps>\r\n" +
"</es:esConsultarLoteRpsEnvio>\r\n";
			return sXml;
		}

		/// <summary>
		/// Identical to MontaXmlConsultarLote apart from the root element and the schema location.
		/// </summary>
		private string MontaXmlConsultarSituacaoLote(BeltaroConsultarLoteRpsEnvio orig)
		{
			string sXml = "<?xml version=\"1.0\"?>\r\n" +
"<es:esConsultarSituacaoLoteRpsEnvio xmlns:es=\"http://www.equiplano.com.br/esnfs\"\r\n" +
"                                    xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"\r\n" +
"                                    xsi:schemaLocation=\"http://www.equiplano.com.br/enfs esConsultarSituacaoLoteRpsEnvio_v01.xsd\">\r\n" +
"<prestador>\r\n" +
"  <nrInscricaoMunicipal>" + orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal + "</nrInscricaoMunicipal>\r\n" +
"  <cnpj>" + orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "</cnpj>\r\n" +
"  <idEntidade>" + Entidade.Pesquisa(orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item) + "</idEntidade>\r\n" +
"</prestador>\r\n" +
"<nrLoteRps>" + orig.ConsultarLoteRpsEnvio.Protocolo + "</nrLoteRps>\r\n" +
"</es:esConsultarSituacaoLoteRpsEnvio>\r\n";
			return sXml;
		}

		/// <summary>
		/// The RPS number is sent as given, without the integer parse used at submission, and with
		/// emitter 1.
		/// </summary>
		private string MontaXmlConsultarRPS(BeltaroConsultarNfseRpsEnvio orig)
		{
			string sXml = "<?xml version=\"1.0\"?>\r\n" +
"<es:esConsultarNfsePorRpsEnvio xmlns:es=\"http://www.equiplano.com.br/esnfs\"\r\n" +
"                               xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"\r\n" +
"                               xsi:schemaLocation=\"http://www.equiplano.com.br/enfs esConsultarNfsePorRpsEnvio.xsd\">\r\n" +
"<rps>\r\n" +
"  <nrRps>" + orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero + "</nrRps>\r\n" +
"  <nrEmissorRps>1</nrEmissorRps>\r\n" +
"</rps>\r\n" +
"<prestador>\r\n" +
"  <nrInscricaoMunicipal>" + orig.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal + "</nrInscricaoMunicipal>\r\n" +
"  <cnpj>" + orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item + "</cnpj>\r\n" +
"  <idEntidade>" + Entidade.Pesquisa(orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item) + "</idEntidade>\r\n" +
"</prestador>\r\n" +
"</es:esConsultarNfsePorRpsEnvio>\r\n";
			return sXml;
		}

		/// <summary>
		/// Only NumeroNfseFinal is sent: its first four characters are dropped and the rest is
		/// parsed, so "000100000042" gives 42. Fewer than four characters or a non-numeric rest
		/// throws.
		/// </summary>
		private string MontaXmlConsultarNFSe(BeltaroConsultarNfseEnvio orig)
		{
			string sXml = "<?xml version=\"1.0\"?>\r\n" +
"<es:esConsultarNfseEnvio xmlns:es=\"http://www.equiplano.com.br/esnfs\"\r\n" +
"                         xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"\r\n" +
"                         xsi:schemaLocation=\"http://www.equiplano.com.br/enfs esConsultarNfseEnvio.xsd\">\r\n" +
"<prestador>\r\n" +
"  <nrInscricaoMunicipal>" + orig.ConsultarNfseFaixaEnvio.Prestador.InscricaoMunicipal + "</nrInscricaoMunicipal>\r\n" +
"  <cnpj>" + orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item + "</cnpj>\r\n" +
"  <idEntidade>" + Entidade.Pesquisa(orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item) + "</idEntidade>\r\n" +
"</prestador>\r\n" +
"<nrNfse>" + Int32.Parse(orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal.Substring(4)) + "</nrNfse>\r\n" +
"</es:esConsultarNfseEnvio>\r\n";
			return sXml;
		}

		/// <summary>
		/// Drops the first four characters and parses the rest as Int64 to strip leading zeros:
		/// "000100000042" gives "42". Shorter input throws ArgumentOutOfRangeException, and
		/// non-digits throw FormatException.
		/// </summary>
		private string FormataNumeroNota(string psNumero)
		{
			return Convert.ToInt64(psNumero.Substring(4)).ToString();
		}

		/// <summary>
		/// The cancellation code goes into dsMotivoCancelamento, and the note number goes through
		/// FormataNumeroNota.
		/// </summary>
		private string MontaXmlCancelarNFSe(BeltaroCancelarNfseEnvio orig)
		{
			string sXml = "<?xml version=\"1.0\"?>\r\n" +
"<es:esCancelarNfseEnvio xmlns:es=\"http://www.equiplano.com.br/esnfs\"\r\n" +
"                        xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"\r\n" +
"                        xsi:schemaLocation=\"http://www.equiplano.com.br/enfs esCancelarNfseEnvio_v01.xsd\">\r\n" +
"<prestador>\r\n" +
"  <nrInscricaoMunicipal>" + orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + "</nrInscricaoMunicipal>\r\n" +
"  <cnpj>" + orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + "</cnpj>\r\n" +
"  <idEntidade>" + Entidade.Pesquisa(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item) + "</idEntidade>\r\n" +
"</prestador>\r\n" +
"<nrNfse>" + FormataNumeroNota(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero) + "</nrNfse>\r\n" +
"<dsMotivoCancelamento>" + orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento + "</dsMotivoCancelamento>\r\n" +
"</es:esCancelarNfseEnvio>\r\n";
			return sXml;
		}
	}
}
