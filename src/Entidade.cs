using System;

namespace plugins
{
    /// <summary>
    /// Rotinas de tradução do código EQUIPLANO - ibge e cnpj
    /// </summary>
    class Entidade
    {
        public string CodigoIbge;                       //linha,7 caracteres / coluna 1
        public string EntidadeCod;                      //linha,2 caracteres / coluna 2 
        public string Municipio;                        //linha,10 caracteres / coluna 3

        private static System.Collections.ArrayList arEntidades = null;
        /// <summary>
        /// Carrega em memória o arquivo de códigos de entidades (municipios_equiplano.txt)
        /// </summary>
        public static void Carrega()
        {
            // The list is loaded only once per process, so edits to municipios_equiplano.txt after
            // the first call are not seen until restart.
            if (arEntidades != null) return;
            System.IO.StreamReader arq = new System.IO.StreamReader("municipios_equiplano.txt");

            arEntidades = new System.Collections.ArrayList();
            string lsLinha;
            while ((lsLinha = arq.ReadLine()) != null)
            {
                string[] lsCampos = lsLinha.Split(';');
                // Lines with fewer than two ';' fields are skipped; a missing third field leaves
                // Municipio as "".
                if (lsCampos.Length < 2)
                    continue;

                Entidade oEnt = new Entidade();
                oEnt.CodigoIbge = lsCampos[0].Trim();
                oEnt.EntidadeCod = lsCampos[1].Trim().ToUpper();
                oEnt.Municipio = lsCampos.Length > 2 ? lsCampos[2].Trim().ToUpper() : "";
                arEntidades.Add(oEnt);
            }
            arq.Close();
        }

        /// <summary>
        /// Retorna o código da entidade a partir da "ibge"
        /// </summary>
        public static string Pesquisa(int piIbge)
        {
            try
            {
                // If Carrega has not run, arEntidades is null, the foreach throws and the catch
                // returns "000".
                foreach (Entidade oEnt in arEntidades)
                {
                    // The comparison is on text against the trimmed first field, so the file must
                    // hold the IBGE code with no leading zeros.
                    if (oEnt.CodigoIbge == piIbge.ToString())
                    {
                        return oEnt.EntidadeCod;
                    }
                }
                nfsecomum.Log.WriteLine("ERRO Municipio não encotrado em municipios_equiplano.txt: ibge: " + piIbge);
                // "00" means no match and "000" means the lookup failed; either is passed on as
                // the entity code.
                return "00";
            }
            catch
            {
                nfsecomum.Log.WriteLine("ERRO na Pesquisa() de municipios: ibge: " + piIbge);
                return "000";
            }
        }

        /// <summary>
        /// Retorna o código da entidade a partir de um arquivo da pasta 'lotes'
        /// </summary>
        public static string Pesquisa(string psCnpj)
        {
            try
            {
                string ret;
                // Reads the first line of lotes\<cnpj>, which MontaXmlEnvio writes, so a CNPJ that
                // has never sent a lot gets "0".
                System.IO.StreamReader arq = new System.IO.StreamReader("lotes\\" + psCnpj);
                ret = arq.ReadLine();
                arq.Close();
                return ret;
            }
            catch
            {
                nfsecomum.Log.WriteLine("ERRO na Pesquisa() da Entidade no arquivo: \\lotes" + psCnpj);
                return "0";
            }
        }
    }
}
