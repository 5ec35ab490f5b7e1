/*---------------------------------------------------
 * Rotinas para a gravacao do xml da prefeitura
 * ---------------------------------------------------
 */

using System;
using System.IO;

namespace nfsecomum
{
    public static class GravaXmlPrefeitura
    {
        /// <summary>
        /// Saves a consultation response from the city hall under the directory configured in the
        /// DirXmlPrefeituraConsulta tag, naming the file with the note number as given.
        /// </summary>
        public static bool GravaXmlPrefeituraConsulta(string psCnpj, string psNumeroNota, string psXml)
        {
            return GravaXmlPrefeituraDir(psCnpj, psNumeroNota, psXml, "DirXmlPrefeituraConsulta");
        }

        /// <summary>
        /// Adds "_canc" to the note number, so for note 123 the cancellation goes to
        /// CNPJ_123_canc.xml. It then does not overwrite the consultation file CNPJ_123.xml when
        /// both tags point to the same directory.
        /// </summary>
        public static bool GravaXmlPrefeituraCancelamento(string psCnpj, string psNumeroNota, string psXml)
        {
            return GravaXmlPrefeituraDir(psCnpj, psNumeroNota + "_canc", psXml, "DirXmlPrefeituraCancelamento");
        }

        private static bool GravaXmlPrefeituraDir(string psCnpj, string psNumeroNota, string psXml, string psTag)
        {
            Log.WriteLine("Verificando gravacao XML da prefeitura...");

			//verificar se o parametro e valido
			if (psCnpj.Trim() == "" || psNumeroNota.Trim() == "" || psXml.Trim() == "")
			{
				Log.WriteLine("Erro na gravacao do XML da Prefeitura: parametro de entrada invalido.");
				return false;
			}

            string lsDir = "";
            try
            {
                // The target directory is set per CNPJ in the configurator under the tag psTag.
                // Any error in reading it is logged and becomes false, so callers only ever see a
                // bool.
                lsDir = Funcoes.FunGenericas.CarregaTagIntegrador_nfse(psCnpj, psTag).Trim();
            }
            catch (Exception ex)
            {
                Log.WriteLine("Erro na gravacao do XML da Prefeitura: erro na selecao do parametro do xml do Configurador: " + psTag + " - " + ex.Message);
                return false;
            }
            
            // An empty directory setting returns false without logging, so leaving the tag blank
            // turns saving off for that CNPJ.
            if (lsDir == "")
            {
                return false;
            }

            Log.WriteLine("Gravando XML da prefeitura...");
            
			if (!Directory.Exists(lsDir))
			{
                try
                {
                    Directory.CreateDirectory(lsDir);
                }
                catch (Exception ex)
                {
                    Log.WriteLine("Erro na gravacao do XML da Prefeitura: Erro na criacao do diretorio \"" + lsDir + "\": " + ex.Message);
                    return false;
                }
			}

			// For directory C:\xml, CNPJ 123 and note 45 this gives C:\xml\123_45.xml. A file
			// already at that path is replaced, since StreamWriter(path) truncates it.
			string lsArquivo = lsDir + "\\" + psCnpj + "_" + psNumeroNota + ".xml";
            StreamWriter lsw;
			try
			{
				lsw = new StreamWriter(lsArquivo);
				lsw.Write(psXml);
				lsw.Close();
			}
			catch (Exception ex)
			{
                Log.WriteLine("Erro na gravacao do XML da Prefeitura! Arquivo: \"" + lsArquivo + "\"  -  " + ex.Message);
                return false;
            }

            Log.WriteLine("XML da prefeitura salvo com sucesso: " + lsArquivo);
            return true;
		}
    }
}
