/*
 * Plain holder with public fields and no logic: RPS number, series, type and date, note number,
 * value, authentication and date, plus XML strings.
 */
using nfsecomum;
using nfsetipos;
using System;

namespace plugins
{
    class Dados
    {
        public String NumeroRps;
        public String serie;
        public String tipo;
        public DateTime EmissaoRps;

        public String NumeroNota;
        /// <summary>
        /// The note value is kept as text, not as a number.
        /// </summary>
        public String valorNota;
        public String autenticacao;
        public DateTime EmissaoNota;

        public String OptanteSimplesNacional;
        public string IncentivoFiscal;
        public String xmlNfse;
        public String xmlConsultarLoteErros;
    }
}
