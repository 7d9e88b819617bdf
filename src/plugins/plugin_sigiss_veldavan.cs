/*
 * Adapts the program's ABRASF-style NFS-e requests to a municipal SOAP service that issues and
 * cancels one note per call, and answers consultations from local files. Sending converts the
 * first RPS of the lot to tcDescricaoRps, passes it through XmlSerializer as text, calls
 * GerarNota, converts the reply to EnviarLoteRpsResposta and writes line-based records under a
 * "lotes" folder, keyed by lot, by RPS and, once a note is issued, by note number. The three
 * consult methods never call the service: they rebuild answers from those records through
 * CarregaDados, so a lot or RPS must have been sent from the same working directory first.
 * Cancellation calls CancelarNota and maps its result or error list. GravaDados and CarregaDados
 * share a fixed line order that both must keep.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

namespace plugins
{
    /// <summary>
    /// Results pass from sending to consulting through files under the working directory rather
    /// than through instance fields, so a consultation can be answered by a different instance as
    /// long as it runs in the same directory.
    /// </summary>
    public class plugin_sigiss_veldavan : IPluginSolucao
    {
        /// <summary>
        /// Appended to the first log line of each public operation.
        /// </summary>
        private const string VERSAO = "v4  23/10/2020";

        private const string NAMESPACE = "";
        private const string CABECALHO = "";

        private string protocolo;

        /// <summary>
        /// Fills both addresses by ref. The caller picks one and passes it as url to the other
        /// methods, which set it on the SOAP client without checking it.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "https://veldavan.sigiss.com.br/veldavan/ws/sigiss_ws.php?wsdl";
            homologacao = "https://teste.sigiss.com.br/testeveldavan/ws/sigiss_ws.php?wsdl";
        }

        /// <summary>
        /// Accepts the server certificate only when the platform's chain and host-name checks
        /// reported no error. Any SslPolicyErrors flag, such as a name mismatch or an untrusted
        /// root, makes the connection fail. The subject is logged in either case.
        /// </summary>
        private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        private EnviarLoteRpsResposta respEnvio = null;

        /// <summary>
        /// Sends only ListaRps[0] of the lot. Other RPS in the list are neither converted nor
        /// stored. resposta receives a serialized EnviarLoteRpsResposta whose Protocolo is the lot
        /// number, whatever Resultado the service returned. The outcome is persisted through
        /// GravaDados so that the consult methods can answer later. Parse errors in the lot or RPS
        /// numbers throw before any file is written, but only after the service has been called.
        /// </summary>
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_sigiss_veldavan BeltaroEnviarLoteRps " + VERSAO);

            // The conversion reads the provider, taker and values from the first RPS and the
            // password from Credenciais.
            nfse_sigiss_veldavan.tcDescricaoRps descricaoRPSenvio = ConverteEnviarLoteRpsEnvio(envio);

            // The object is serialized to text so that the false *Specified elements can be
            // removed as strings.
            MemoryStream ms = new MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_sigiss_veldavan.tcDescricaoRps));
            serializer.Serialize(ms, descricaoRPSenvio);
            ms.Seek(0L, SeekOrigin.Begin);

            byte[] bytes = new byte[ms.Length];
            ms.Read(bytes, 0, (int)ms.Length);
            string enviarLoteRpsEnvio = Encoding.UTF8.GetString(bytes);
            // These four edits only matter because the edited text is deserialized again below and
            // that rebuilt object, not the original one, is what gets sent.
            enviarLoteRpsEnvio = enviarLoteRpsEnvio.Replace("<rps_numSpecified>false</rps_numSpecified>", "");
            enviarLoteRpsEnvio = enviarLoteRpsEnvio.Replace("<rps_diaSpecified>false</rps_diaSpecified>", "");
            enviarLoteRpsEnvio = enviarLoteRpsEnvio.Replace("<rps_mesSpecified>false</rps_mesSpecified>", "");
            enviarLoteRpsEnvio = enviarLoteRpsEnvio.Replace("<rps_anoSpecified>false</rps_anoSpecified>", "");

            // The log copy hides the password. Singleline lets ".*?" cross line breaks, so a
            // password containing a newline is still masked.
            Log.WriteLine("ENVIO convertido\r\n" + Regex.Replace(enviarLoteRpsEnvio, "<senha>.*?</senha>", "<senha>***</senha>", RegexOptions.Singleline));

            // The edited UTF-8 text is loaded into a fresh stream, and the serializer rebuilds
            // tcDescricaoRps from it.
            ms = new MemoryStream(512000);
            bytes = Encoding.UTF8.GetBytes(enviarLoteRpsEnvio);
            ms.Write(bytes, 0, bytes.Length);
            ms.Seek(0L, SeekOrigin.Begin);

            serializer = new XmlSerializer(typeof(nfse_sigiss_veldavan.tcDescricaoRps));
            descricaoRPSenvio = (nfse_sigiss_veldavan.tcDescricaoRps)serializer.Deserialize(ms);

            nfse_sigiss_veldavan.WebServiceSigISS ws = new nfse_sigiss_veldavan.WebServiceSigISS();
            ws.Url = url;
            // These ServicePointManager settings apply to the whole process, not just this client.
            // Every later HTTP request made by the host skips the 100-Continue handshake, is
            // limited to TLS 1.2 and has its server certificate checked by ValidaCertificado.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;

            nfse_sigiss_veldavan.tcEstruturaDescricaoErros[] erros;
            // GerarNota returns the result object and fills erros through the out parameter. Both
            // are used: erros becomes the error answer when Resultado is 0.
            nfse_sigiss_veldavan.tcRetornoNota respPlugin = ws.GerarNota(descricaoRPSenvio, out erros);

            // This serialization of the service reply is used only for the log.
            ms = new MemoryStream(512000);
            serializer = new XmlSerializer(typeof(nfse_sigiss_veldavan.tcRetornoNota));
            serializer.Serialize(ms, respPlugin);
            ms.Seek(0L, SeekOrigin.Begin);

            bytes = new byte[ms.Length];
            ms.Read(bytes, 0, (int)ms.Length);
            string xmlRespPlugin = Encoding.UTF8.GetString(bytes);
            Log.WriteLine("RESPOSTA\r\n" + xmlRespPlugin);

            string consultarLoteRps = "";
            // consultarLoteRps comes back as a full ConsultarLoteRpsResposta error document when
            // Resultado is 0, and as "" otherwise.
            EnviarLoteRpsResposta respEnvio = ConverteEnviarLoteRpsResposta(envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote, respPlugin, erros, out consultarLoteRps);

            ms = new MemoryStream(512000);
            serializer = new XmlSerializer(typeof(EnviarLoteRpsResposta));
            serializer.Serialize(ms, respEnvio);
            ms.Seek(0L, SeekOrigin.Begin);

            bytes = new byte[ms.Length];
            ms.Read(bytes, 0, (int)ms.Length);
            resposta = Encoding.UTF8.GetString(bytes);

            // "lotes" is relative, so records go under the process's current directory, and
            // CaminhoLote resolves the same folder.
            if (!Directory.Exists("lotes")) Directory.CreateDirectory("lotes");
            // The lot key is the provider document, a dot, and the lot number parsed as Int64,
            // which drops leading zeros. For example, document 12345678000199 and lot "000042"
            // give "12345678000199.42". BeltaroConsultarLoteRps rebuilds the same key from
            // Protocolo.
            string chave = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote).ToString();

            // Any Resultado other than 1 is stored as a failure: no note XML, plus the error
            // answer, which is "" unless Resultado was 0.
            if (respPlugin.Resultado != 1)
            {
                // The lot-keyed record is the one BeltaroConsultarLoteRps reads.
                GravaDados(chave, envio, respPlugin, null, consultarLoteRps);
                // The RPS key is document.number.series.type, with the number parsed as Int64. RPS
                // "0007", series "A", type 1 gives "12345678000199.7.A.1". BeltaroConsultarNfseRps
                // builds the same string.
                chave = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero).ToString() + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo.ToString();
                GravaDados(chave, envio, respPlugin, null, consultarLoteRps);
            }
            else
            {
                Log.WriteLine("respPlugin.Resultado:" + respPlugin.Resultado);
                // No error answer is passed, so the record ends after its eleventh line and
                // CarregaDados returns null for xmlConsultarLoteErros.
                GravaDados(chave, envio, respPlugin, null, null);
                chave = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero).ToString() + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo.ToString();
                GravaDados(chave, envio, respPlugin, null, null);
                // This invoice key, "<doc>.nfse<number>", is the one BeltaroConsultarNfse looks
                // up.
                chave = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + ".nfse" + respPlugin.Nota.ToString();

                // Builds the stored invoice from the sent RPS plus the number and verification
                // code returned by the service. BeltaroConsultarNfse later embeds it as InfNfse.
                tcInfNfse infNfse = new tcInfNfse();
                infNfse.DeclaracaoPrestacaoServico = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0];
                infNfse.Numero = respPlugin.Nota.ToString();
                infNfse.CodigoVerificacao = respPlugin.autenticidade;
                // The emission time is the local clock at this call. No date from the service is
                // used.
                infNfse.DataEmissao = DateTime.Now;
                infNfse.ValoresNfse = new tcValoresNfse();
                infNfse.ValoresNfse.Aliquota = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.Aliquota;
                infNfse.ValoresNfse.AliquotaSpecified = true;
                // The calculation base is ValorServicos less deductions and unconditional
                // discount, each only when its Specified flag is set. With 1000.00, deductions
                // 100.00 and discount 50.00, BaseCalculo is 850.00.
                infNfse.ValoresNfse.BaseCalculo = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos;
                if (envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoesSpecified)
                    infNfse.ValoresNfse.BaseCalculo = infNfse.ValoresNfse.BaseCalculo - envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoes;
                if (envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionadoSpecified)
                    infNfse.ValoresNfse.BaseCalculo = infNfse.ValoresNfse.BaseCalculo - envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionado;
                infNfse.ValoresNfse.BaseCalculoSpecified = true;
                infNfse.ValoresNfse.ValorIss = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIss;
                infNfse.ValoresNfse.ValorIssSpecified = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIssSpecified;
                infNfse.ValoresNfse.ValorLiquidoNfse = 0.0m;
                // The net value starts at ValorServicos and subtracts ISS only when IssRetido is
                // 1, then each retention and both discounts whose Specified flag is set. With
                // 1000.00, retained ISS 50.00 and PIS 6.50, the net value is 943.50.
                infNfse.ValoresNfse.ValorLiquidoNfse = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos;
                if (envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.IssRetido == 1)
                    infNfse.ValoresNfse.ValorLiquidoNfse = infNfse.ValoresNfse.ValorLiquidoNfse - envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIss;
                if (envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPisSpecified)
                    infNfse.ValoresNfse.ValorLiquidoNfse = infNfse.ValoresNfse.ValorLiquidoNfse - envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPis;
                if (envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofinsSpecified)
                    infNfse.ValoresNfse.ValorLiquidoNfse = infNfse.ValoresNfse.ValorLiquidoNfse - envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofins;
                if (envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorInssSpecified)
                    infNfse.ValoresNfse.ValorLiquidoNfse = infNfse.ValoresNfse.ValorLiquidoNfse - envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorInss;
                if (envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIrSpecified)
                    infNfse.ValoresNfse.ValorLiquidoNfse = infNfse.ValoresNfse.ValorLiquidoNfse - envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIr;
                if (envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsllSpecified)
                    infNfse.ValoresNfse.ValorLiquidoNfse = infNfse.ValoresNfse.ValorLiquidoNfse - envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsll;
                if (envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoesSpecified)
                    infNfse.ValoresNfse.ValorLiquidoNfse = infNfse.ValoresNfse.ValorLiquidoNfse - envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoes;
                if (envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionadoSpecified)
                    infNfse.ValoresNfse.ValorLiquidoNfse = infNfse.ValoresNfse.ValorLiquidoNfse - envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionado;
                if (envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionadoSpecified)
                    infNfse.ValoresNfse.ValorLiquidoNfse = infNfse.ValoresNfse.ValorLiquidoNfse - envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionado;

                // The invoice is serialized with the ABRASF types, so its root element is
                // tcInfNfse, which BeltaroConsultarNfse renames.
                ms = new MemoryStream(512000);
                serializer = new XmlSerializer(typeof(tcInfNfse));
                serializer.Serialize(ms, infNfse);
                ms.Seek(0L, SeekOrigin.Begin);

                bytes = new byte[ms.Length];
                ms.Read(bytes, 0, (int)ms.Length);
                string xmlNFSe = Encoding.UTF8.GetString(bytes);

                // LoadXml drops insignificant whitespace, and the line breaks left in text such as
                // Discriminacao become character references, so the invoice is a single line.
                // GravaDados stores it as one line and CarregaDados reads it back with one
                // ReadLine, so it must not contain a line break.
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xmlNFSe);

                // Any CR or LF still left in OuterXml is written as a character reference. This
                // third record, under the note key, carries the invoice on its eleventh line and
                // has no twelfth line.
                GravaDados(chave, envio, respPlugin, doc.OuterXml.Replace("\r", "&#xD;").Replace("\n", "&#xA;"), null);
            }
        }

        /// <summary>
        /// Issues the lot through BeltaroEnviarLoteRps and, when the answer holds a Protocolo
        /// element, immediately answers from the lot record just written. In that case resposta
        /// ends up as the consultation answer, not the sending answer.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_sigiss_veldavan BeltaroEnviarLoteRpsSincrono " + VERSAO);
            BeltaroEnviarLoteRps(envio, url, certificado, ref resposta);
            if (resposta.Contains("<Protocolo>"))
            {
                // The consultation request is assembled from the first RPS's provider, the same
                // source the lot key's document comes from.
                BeltaroConsultarLoteRpsEnvio consulta = new BeltaroConsultarLoteRpsEnvio();
                consulta.ConsultarLoteRpsEnvio = new ConsultarLoteRpsEnvio();
                consulta.ConsultarLoteRpsEnvio.Prestador = new tcIdentificacaoPrestador();
                consulta.ConsultarLoteRpsEnvio.Prestador.CpfCnpj = new tcCpfCnpj();
                consulta.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.ItemElementName;
                consulta.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item;
                consulta.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal;
                // The lot number is used as the protocol, matching the Protocolo that
                // ConverteEnviarLoteRpsResposta set, so the key resolves to the record written
                // under the lot number.
                consulta.ConsultarLoteRpsEnvio.Protocolo = envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
                BeltaroConsultarLoteRps(consulta, url, certificado, ref resposta);
            }
            else
            {
                ConsultarLoteRpsResposta consultarLoteRpsResposta = new ConsultarLoteRpsResposta();
                consultarLoteRpsResposta.Situacao = 3;
                consultarLoteRpsResposta.Item = respEnvio.Items[0];
            }
        }

        /// <summary>
        /// Answers from the lot record alone. No request reaches the service, and url and
        /// certificado are not read. A lot that was never sent from this directory has no file, so
        /// opening it throws.
        /// </summary>
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_sigiss_veldavan BeltaroConsultarLoteRps " + VERSAO);
            // The key must equal the one written when sending. Parsing Protocolo as Int64 makes
            // "000042" and "42" reach the same file.
            string chave = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + Int64.Parse(envio.ConsultarLoteRpsEnvio.Protocolo).ToString();
            Dados dados = CarregaDados(chave);
            // The fifth line of the record holds respPlugin.Nota as text, and "0" is treated as no
            // issued note.
            if (!dados.NumeroNota.Equals("0"))
            {
                ConsultarLoteRpsResposta consultarLoteRpsResposta = new ConsultarLoteRpsResposta();
                // Situacao 4 is used when a note is found. The stored error answer carries 3.
                consultarLoteRpsResposta.Situacao = 4;

                ConsultarLoteRpsRespostaListaNfse listaNfse = new ConsultarLoteRpsRespostaListaNfse();
                listaNfse.CompNfse     = new tcCompNfse[1];
                listaNfse.CompNfse[0] = new tcCompNfse();
                listaNfse.CompNfse[0].Nfse                   = new tcNfse();
                listaNfse.CompNfse[0].Nfse.InfNfse           = new tcInfNfse();
                // Only the fields kept in the record are filled. Values, provider, taker and
                // service description are absent from this answer.
                listaNfse.CompNfse[0].Nfse.InfNfse.Numero    = dados.NumeroNota;
                listaNfse.CompNfse[0].Nfse.InfNfse.CodigoVerificacao = dados.autenticacao;
                listaNfse.CompNfse[0].Nfse.InfNfse.DataEmissao = dados.EmissaoNota;
                listaNfse.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico = new tcDeclaracaoPrestacaoServico();
                listaNfse.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
                listaNfse.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps  = new tcInfRps();
                listaNfse.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps = new tcIdentificacaoRps();
                listaNfse.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = dados.NumeroRps;
                listaNfse.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie = dados.serie;
                // The text lines are parsed back to sbyte. A record whose type, Simples or
                // incentive line is not a small integer throws here.
                listaNfse.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo = sbyte.Parse(dados.tipo);
                listaNfse.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.DataEmissao = dados.EmissaoRps;
                listaNfse.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.OptanteSimplesNacional = sbyte.Parse(dados.OptanteSimplesNacional);
                listaNfse.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.IncentivoFiscal = sbyte.Parse(dados.IncentivoFiscal);
                consultarLoteRpsResposta.Item = listaNfse;

                MemoryStream ms = new MemoryStream(512000);
                XmlSerializer serializer = new XmlSerializer(typeof(ConsultarLoteRpsResposta));
                serializer.Serialize(ms, consultarLoteRpsResposta);
                ms.Seek(0L, SeekOrigin.Begin);

                byte[] bytes = new byte[ms.Length];
                ms.Read(bytes, 0, (int)ms.Length);
                resposta = Encoding.UTF8.GetString(bytes);
            }
            else
            {
                // Returns the twelfth line unchanged. It holds the error document when sending got
                // Resultado 0, "" for any other failed Resultado, and null when the record has no
                // twelfth line.
                resposta = dados.xmlConsultarLoteErros;
            }
        }

        /// <summary>
        /// Answers from the RPS-keyed record written during sending, with the same structure and
        /// limits as BeltaroConsultarLoteRps but with a single CompNfse as the item.
        /// </summary>
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_sigiss_veldavan BeltaroConsultarNfseRps " + VERSAO);

            // This key repeats the RPS key built when sending. Number "0007", series "A", type 1
            // gives "doc.7.A.1", so series and type must match exactly as sent.
            string chave = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item + "." + Int64.Parse(envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero).ToString() + "." + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie + "." + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo.ToString();
            Dados dados = CarregaDados(chave);
            if (!dados.NumeroNota.Equals("0"))
            {
                ConsultarNfseRpsResposta consultarNfseRpsResposta = new ConsultarNfseRpsResposta();

                tcCompNfse compNfse = new tcCompNfse();
                compNfse.Nfse                   = new tcNfse();
                compNfse.Nfse.InfNfse           = new tcInfNfse();
                compNfse.Nfse.InfNfse.Numero    = dados.NumeroNota;
                compNfse.Nfse.InfNfse.CodigoVerificacao = dados.autenticacao;
                compNfse.Nfse.InfNfse.DataEmissao = dados.EmissaoNota;
                compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico = new tcDeclaracaoPrestacaoServico();
                compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
                compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps  = new tcInfRps();
                compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps = new tcIdentificacaoRps();
                compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = dados.NumeroRps;
                compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie = dados.serie;
                compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo = sbyte.Parse(dados.tipo);
                compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.DataEmissao = dados.EmissaoRps;
                compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.OptanteSimplesNacional = sbyte.Parse(dados.OptanteSimplesNacional);
                compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.IncentivoFiscal = sbyte.Parse(dados.IncentivoFiscal);
                consultarNfseRpsResposta.Item = compNfse;

                MemoryStream ms = new MemoryStream(512000);
                XmlSerializer serializer = new XmlSerializer(typeof(ConsultarNfseRpsResposta));
                serializer.Serialize(ms, consultarNfseRpsResposta);
                ms.Seek(0L, SeekOrigin.Begin);

                byte[] bytes = new byte[ms.Length];
                ms.Read(bytes, 0, (int)ms.Length);
                resposta = Encoding.UTF8.GetString(bytes);
            }
            else
            {
                // The stored lot error document is reused by renaming its root element and
                // removing its Situacao element. The MensagemRetorno list is kept as it is.
                resposta = dados.xmlConsultarLoteErros.Replace("ConsultarLoteRpsResposta", "ConsultarNfseRpsResposta").Replace("<Situacao>3</Situacao>", "");
            }
        }

        /// <summary>
        /// Only NumeroNfseInicial is read, so the answer covers a single note. It is served from
        /// the note-keyed record written after a successful send.
        /// </summary>
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_sigiss_veldavan BeltaroConsultarNfse " + VERSAO);
            string num = envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial;
            // Numbers longer than 11 characters lose their first four characters before parsing.
            // For example, "999900000123" becomes "00000123", then 123, giving the key
            // "doc.nfse123", which matches the key built from respPlugin.Nota.
            if (num.Length > 11) num = num.Substring(4);
            string chave = envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item + ".nfse" + Int64.Parse(num).ToString();
            Dados dados = CarregaDados(chave);
            if (dados.xmlNfse != null)
            {
                // Rewrites the stored tcInfNfse document into an InfNfse element inside an ABRASF
                // range answer. The opening tag is matched with its declaration, whatever the
                // order of its namespace declarations. Removing the inner xmlns lets the
                // children inherit the same namespace from the new root.
                resposta = "<?xml version=\"1.0\"?><ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaNfse><CompNfse><Nfse>" + Regex.Replace(dados.xmlNfse, "<\\?xml version=\"1.0\"\\?><tcInfNfse[^>]*>", "<InfNfse>").Replace("</tcInfNfse>", "</InfNfse>").Replace(" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"", "") + "</Nfse></CompNfse></ListaNfse></ConsultarNfseFaixaResposta>";
            }
            else if (!dados.NumeroNota.Equals("0"))
            {
                // Same reconstruction from record fields as in the other consultations, with
                // ConsultarNfseFaixaResposta as the root.
                ConsultarNfseFaixaResposta consultarNfseFaixaResposta = new ConsultarNfseFaixaResposta();

                tcCompNfse compNfse = new tcCompNfse();
                compNfse.Nfse                   = new tcNfse();
                compNfse.Nfse.InfNfse           = new tcInfNfse();
                compNfse.Nfse.InfNfse.Numero    = dados.NumeroNota;
                compNfse.Nfse.InfNfse.CodigoVerificacao = dados.autenticacao;
                compNfse.Nfse.InfNfse.DataEmissao = dados.EmissaoNota;
                compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico = new tcDeclaracaoPrestacaoServico();
                compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
                compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps  = new tcInfRps();
                compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps = new tcIdentificacaoRps();
                compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = dados.NumeroRps;
                compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie = dados.serie;
                compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo = sbyte.Parse(dados.tipo);
                compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.DataEmissao = dados.EmissaoRps;
                compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.OptanteSimplesNacional = sbyte.Parse(dados.OptanteSimplesNacional);
                compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.IncentivoFiscal = sbyte.Parse(dados.IncentivoFiscal);
                consultarNfseFaixaResposta.Item = compNfse;

                MemoryStream ms = new MemoryStream(512000);
                XmlSerializer serializer = new XmlSerializer(typeof(ConsultarNfseFaixaResposta));
                serializer.Serialize(ms, consultarNfseFaixaResposta);
                ms.Seek(0L, SeekOrigin.Begin);

                byte[] bytes = new byte[ms.Length];
                ms.Read(bytes, 0, (int)ms.Length);
                resposta = Encoding.UTF8.GetString(bytes);
            }
            else
            {
                resposta = dados.xmlConsultarLoteErros.Replace("ConsultarLoteRpsResposta", "ConsultarNfseRpsResposta").Replace("<Situacao>3</Situacao>", "");
            }
        }

        /// <summary>
        /// Cancels directly through the service. Unlike sending, nothing is written to or read from
        /// the lot records, so later consultations still report the note as issued.
        /// </summary>
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_sigiss_veldavan BeltaroCancelarNfse " + VERSAO);

            // The note number and reason are converted here. Provider data and the password go in
            // a separate argument below.
            nfse_sigiss_veldavan.tcDescricaoCancelaNota cancelarNfseEnvio = ConverteCancelarNfseEnvio(envio);

            MemoryStream ms = new MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_sigiss_veldavan.tcDescricaoCancelaNota));
            serializer.Serialize(ms, cancelarNfseEnvio);
            ms.Seek(0L, SeekOrigin.Begin);

            byte[] bytes = new byte[ms.Length];
            ms.Read(bytes, 0, (int)ms.Length);
            // The serialized request is logged in full. This request carries no password.
            string xmlCancelarNfseEnvio = Encoding.UTF8.GetString(bytes);

            Log.WriteLine("ENVIO convertido\r\n" + xmlCancelarNfseEnvio);

            // Rebuilds the request from its own text before sending, the same pattern used for
            // sending a lot.
            ms = new MemoryStream(512000);
            bytes = Encoding.UTF8.GetBytes(xmlCancelarNfseEnvio);
            ms.Write(bytes, 0, bytes.Length);
            ms.Seek(0L, SeekOrigin.Begin);

            serializer = new XmlSerializer(typeof(nfse_sigiss_veldavan.tcDescricaoCancelaNota));
            cancelarNfseEnvio = (nfse_sigiss_veldavan.tcDescricaoCancelaNota)serializer.Deserialize(ms);

            nfse_sigiss_veldavan.WebServiceSigISS ws = new nfse_sigiss_veldavan.WebServiceSigISS();
            ws.Url = url;
            // These are the same process-wide settings applied when sending a lot.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;

            nfse_sigiss_veldavan.tcEstruturaDescricaoErros[] erros;
            nfse_sigiss_veldavan.tcDadosPrestador dadosPrestador = new nfse_sigiss_veldavan.tcDadosPrestador();
            // The municipal registration must parse as Int32, so letters, separators or values
            // above Int32.MaxValue throw before the call.
            dadosPrestador.ccm = Int32.Parse(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal);
            dadosPrestador.cnpj = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dadosPrestador.crcSpecified = false;
            // Without Credenciais the password stays unset.
            if (envio.Credenciais != null) dadosPrestador.senha = envio.Credenciais.Senha;

            // Success or failure comes back in respPlugin.Resultado, and the error details in
            // erros.
            nfse_sigiss_veldavan.tcRetornoNota respPlugin = ws.CancelarNota(dadosPrestador, cancelarNfseEnvio, out erros);

            ms = new MemoryStream(512000);
            serializer = new XmlSerializer(typeof(nfse_sigiss_veldavan.tcRetornoNota));
            serializer.Serialize(ms, respPlugin);
            ms.Seek(0L, SeekOrigin.Begin);

            bytes = new byte[ms.Length];
            ms.Read(bytes, 0, (int)ms.Length);
            string xmlRespPlugin = Encoding.UTF8.GetString(bytes);
            Log.WriteLine("RESPOSTA\r\n" + xmlRespPlugin);

            // Resultado 1 yields a confirmation echoing the request. Anything else yields the
            // error list.
            CancelarNfseResposta respEnvio = ConverteCancelarNfseResposta(envio, respPlugin, erros);

            ms = new MemoryStream(512000);
            serializer = new XmlSerializer(typeof(CancelarNfseResposta));
            serializer.Serialize(ms, respEnvio);
            ms.Seek(0L, SeekOrigin.Begin);

            bytes = new byte[ms.Length];
            ms.Read(bytes, 0, (int)ms.Length);
            resposta = Encoding.UTF8.GetString(bytes);

            Log.WriteLine("RESPOSTA convertida\r\n" + xmlRespPlugin);
        }

        private string ConsultarSituacaoLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado)
        {
            Log.WriteLine("plugin_sigiss_veldavan BeltaroConsultarNfseRps " + VERSAO);
            return Rotinas.OperacaoNaoImplementada("ConsultarSituacaoLoteRps");
        }

        /// <summary>
        /// Maps the first RPS of the lot onto the service's flat request. Other RPS entries are
        /// ignored, and several fields are encoded as strings in the formats below.
        /// </summary>
        private nfse_sigiss_veldavan.tcDescricaoRps ConverteEnviarLoteRpsEnvio(BeltaroEnviarLoteRpsEnvio orig)
        {
            nfse_sigiss_veldavan.tcDescricaoRps dest = new nfse_sigiss_veldavan.tcDescricaoRps();

            tcInfDeclaracaoPrestacaoServico infDeclaracaoPrestacaoServico = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
            tcInfRps rps = infDeclaracaoPrestacaoServico.Rps;
            tcDadosServico servico = infDeclaracaoPrestacaoServico.Servico;

            // InscricaoMunicipal is trimmed and must then fit Int32, otherwise Convert throws a
            // FormatException or OverflowException.
            dest.ccm = Convert.ToInt32(infDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal.Trim());
            dest.cnpj = infDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item;
            if (orig.Credenciais != null) dest.senha = orig.Credenciais.Senha;
            // The Simples rate is sent only when OptanteSimplesNacional is 1, using the RPS
            // aliquot in its default text form.
            if (infDeclaracaoPrestacaoServico.OptanteSimplesNacional == 1)
                dest.aliquota_simples = servico.Valores.Aliquota.ToString();
            // The lot number is sent as the sender's own identifier.
            dest.id_sis_legado = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
            // The service code is the list item without dots, so "14.01" is sent as 1401.
            dest.servico = int.Parse(servico.ItemListaServico.Replace(".", ""));
            // situacao follows IssRetido and is then overridden to "nt" whenever ValorIss is zero,
            // whatever IssRetido says.
            if (servico.IssRetido == 1) dest.situacao = "tt"; else dest.situacao = "tp";
            if (servico.Valores.ValorIss == 0.0M) dest.situacao = "nt";
            if (servico.Valores != null)
            {
                // Value and base are ValorServicos less deductions and both discounts, without
                // checking Specified flags, so unset amounts count as their zero default. 1000 -
                // 100 - 50 - 0 gives 850. The text form turns a dot into a comma, so "1234.5" is
                // sent as "1234,5".
                decimal valor = servico.Valores.ValorServicos - servico.Valores.ValorDeducoes - servico.Valores.DescontoIncondicionado - servico.Valores.DescontoCondicionado;
                dest.valor = valor.ToString().Replace(".", ",");
                dest.@base = valor.ToString().Replace(".", ",");
            }
            dest.descricaoNF = servico.Discriminacao;
            // The taker's municipal registration is copied first, then cleared below for a CNPJ
            // taker when it is "0".
            if (infDeclaracaoPrestacaoServico.Tomador != null && infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador != null)
                dest.tomador_im = infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.InscricaoMunicipal;
            if (infDeclaracaoPrestacaoServico.Tomador != null)
            {
                if (infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador != null)
                {
                    // A CNPJ taker gets type 4 when its address lists a different city code from
                    // the provider's address in ComplementoLote, and 3 when no address is given or
                    // the city matches. Any other document choice gets 2.
                    if (infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj)
                    {
                        if (infDeclaracaoPrestacaoServico.Tomador.Endereco != null && infDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipio != orig.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio)
                            dest.tomador_tipo = 4;
                        else
                            dest.tomador_tipo = 3;
                        if (dest.tomador_im == "0")
                            dest.tomador_im = "";
                    }
                    else
                        dest.tomador_tipo = 2;
                    dest.tomador_cnpj = infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                    // The state registration comes from the first RPS complement only, and only
                    // when at least one complement exists.
                    if (orig.ComplementoRps != null && orig.ComplementoRps.Length > 0)
                        dest.tomador_ie = orig.ComplementoRps[0].InscricaoEstadualTomador;
                }
                dest.tomador_razao = infDeclaracaoPrestacaoServico.Tomador.RazaoSocial;
                // The trade name is sent as a copy of the company name.
                dest.tomador_fantasia = dest.tomador_razao;
                if (infDeclaracaoPrestacaoServico.Tomador.Endereco != null)
                {
                    dest.tomador_endereco = infDeclaracaoPrestacaoServico.Tomador.Endereco.Endereco;
                    dest.tomador_numero = infDeclaracaoPrestacaoServico.Tomador.Endereco.Numero;
                    dest.tomador_complemento = infDeclaracaoPrestacaoServico.Tomador.Endereco.Complemento;
                    dest.tomador_bairro = infDeclaracaoPrestacaoServico.Tomador.Endereco.Bairro;
                    dest.tomador_CEP = infDeclaracaoPrestacaoServico.Tomador.Endereco.Cep;
                    // The city code is sent as its decimal text.
                    dest.tomador_cod_cidade = infDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipio.ToString();
                }
                if (infDeclaracaoPrestacaoServico.Tomador.Contato != null)
                {
                    dest.tomador_email = infDeclaracaoPrestacaoServico.Tomador.Contato.Email;
                    dest.tomador_fone = infDeclaracaoPrestacaoServico.Tomador.Contato.Telefone;
                }
            }
            // natureza_operacao is always sent as 1, with its Specified flag set so the serializer
            // emits it.
            dest.natureza_operacaoSpecified = true;
            dest.natureza_operacao = 1;

            return dest;
        }

        /// <summary>
        /// Builds the sending answer with three items in a fixed order: NumeroLote, DataRecebimento
        /// and Protocolo. Both NumeroLote and Protocolo carry the lot number, and the receipt time
        /// is the local clock.
        /// </summary>
        private EnviarLoteRpsResposta ConverteEnviarLoteRpsResposta(string NumeroLote, nfse_sigiss_veldavan.tcRetornoNota orig, nfse_sigiss_veldavan.tcEstruturaDescricaoErros[] erros, out string consultarLote)
        {
            EnviarLoteRpsResposta dest = new EnviarLoteRpsResposta();
            consultarLote = "";
            dest.Items = new object[3];
            dest.ItemsElementName = new ItemsChoiceType3[3];
            dest.ItemsElementName[0] = ItemsChoiceType3.NumeroLote;
            dest.Items[0] = NumeroLote;
            dest.ItemsElementName[1] = ItemsChoiceType3.DataRecebimento;
            dest.Items[1] = DateTime.Now;
            dest.ItemsElementName[2] = ItemsChoiceType3.Protocolo;
            dest.Items[2] = NumeroLote;

            // Only Resultado 0 produces the error document. Other failing values leave
            // consultarLote as "".
            if (orig.Resultado == 0)
            {
                consultarLote = "<?xml version=\"1.0\"?><ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>3</Situacao><ListaMensagemRetorno>";
                // Each service error becomes a MensagemRetorno whose Codigo is "E" followed by its
                // id, so id 12 gives "E12", with an empty Correcao.
                foreach (nfse_sigiss_veldavan.tcEstruturaDescricaoErros erro in erros)
                    consultarLote = consultarLote + "<MensagemRetorno><Codigo>E" + erro.id.ToString() + "</Codigo><Mensagem>" + erro.DescricaoErro + "</Mensagem><Correcao></Correcao></MensagemRetorno>";
                consultarLote = consultarLote + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
            }

            return dest;
        }

        /// <summary>
        /// Builds the cancel request. Note numbers longer than nine characters lose their first
        /// four characters, so "999900000123" is sent as 123, and the rest must fit Int32.
        /// </summary>
        public nfse_sigiss_veldavan.tcDescricaoCancelaNota ConverteCancelarNfseEnvio(BeltaroCancelarNfseEnvio orig)
        {
            nfse_sigiss_veldavan.tcDescricaoCancelaNota dest = new nfse_sigiss_veldavan.tcDescricaoCancelaNota();
            string num = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            if (num.Length > 9) num = num.Substring(4);
            dest.nota = Int32.Parse(num);
            // The reason is the ABRASF cancel code written as decimal text, and the e-mail is sent
            // empty.
            dest.motivo = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento.ToString();
            dest.email = "";
            return dest;
        }

        /// <summary>
        /// Turns the service's cancel result into an ABRASF answer: a confirmation built from the
        /// request's own data when Resultado is 1, and an error list otherwise.
        /// </summary>
        public CancelarNfseResposta ConverteCancelarNfseResposta(BeltaroCancelarNfseEnvio envio, nfse_sigiss_veldavan.tcRetornoNota orig, nfse_sigiss_veldavan.tcEstruturaDescricaoErros[] erros)
        {
            CancelarNfseResposta dest = new CancelarNfseResposta();

            if (orig.Resultado == 1)
            {
                RetCancelamento retCancelamento = new RetCancelamento();
                retCancelamento.NfseCancelamento = new tcCancelamentoNfse[1];
                retCancelamento.NfseCancelamento[0] = new tcCancelamentoNfse();
                // The version attribute is fixed to "2.00" for every confirmation.
                retCancelamento.NfseCancelamento[0].versao = "2.00";
                tcConfirmacaoCancelamento confirmacao = new tcConfirmacaoCancelamento();
                confirmacao.Pedido = new tcPedidoCancelamento();
                confirmacao.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
                tcInfPedidoCancelamento pedido = confirmacao.Pedido.InfPedidoCancelamento;
                pedido.Id = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id;
                pedido.CodigoCancelamento = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento;
                pedido.CodigoCancelamentoSpecified = true;
                pedido.IdentificacaoNfse = new tcIdentificacaoNfse();
                if (envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj != null)
                {
                    pedido.IdentificacaoNfse.CpfCnpj = new tcCpfCnpj();
                    // The document is always tagged as Cnpj, whatever choice the request used.
                    pedido.IdentificacaoNfse.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    pedido.IdentificacaoNfse.CpfCnpj.Item = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
                }
                pedido.IdentificacaoNfse.InscricaoMunicipal = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
                pedido.IdentificacaoNfse.CodigoMunicipio = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
                pedido.IdentificacaoNfse.Numero = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;

                // The confirmation time is the local clock, not a time returned by the service.
                confirmacao.DataHora = DateTime.Now;
                retCancelamento.NfseCancelamento[0].Confirmacao = confirmacao;

                dest.Item = retCancelamento;
            }
            else
            {
                ListaMensagemRetorno listaMensagemRetorno = new ListaMensagemRetorno();
                // One message per service error, each coded "E" plus its id. Correcao is left
                // unset.
                listaMensagemRetorno.MensagemRetorno = new tcMensagemRetorno[erros.Length];
                int i = 0;
                foreach (nfse_sigiss_veldavan.tcEstruturaDescricaoErros err in erros)
                {
                    listaMensagemRetorno.MensagemRetorno[i] = new tcMensagemRetorno();
                    listaMensagemRetorno.MensagemRetorno[i].Codigo   = "E" + err.id.ToString();
                    listaMensagemRetorno.MensagemRetorno[i].Mensagem = err.DescricaoErro;
                    i = i + 1;
                }
                dest.Item = listaMensagemRetorno;
            }
            return dest;
        }

        /// <summary>
        /// Resolves a record path inside the lotes folder and rejects keys that escape it. The
        /// trailing separator makes "lotesX" fail the prefix test. A key such as "../x" resolves to
        /// the parent folder and throws ArgumentException, and so does a rooted key, since
        /// Path.Combine returns it unchanged.
        /// </summary>
        private static string CaminhoLote(string chave)
        {
            string pasta = Path.GetFullPath("lotes").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string caminho = Path.GetFullPath(Path.Combine(pasta, chave));
            if (!caminho.StartsWith(pasta, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Chave de lote invalida: " + chave, "chave");
            return caminho;
        }

        /// <summary>
        /// Writes one record as text lines, creating the file or overwriting an existing one. In
        /// order: RPS number, series, type, RPS date, note number, service value, verification
        /// code, write time, Simples flag, incentive flag, invoice XML or an empty line, and the
        /// optional error document. CarregaDados reads them back in exactly this order.
        /// </summary>
        private void GravaDados(string chave, BeltaroEnviarLoteRpsEnvio envio, nfse_sigiss_veldavan.tcRetornoNota respPlugin, string xmlNfse, string consultaLoteRpsResposta)
        {
            StreamWriter writer = new StreamWriter(CaminhoLote(chave));
            // The RPS number is written as Int64, so leading zeros are lost and consultations
            // return "7" for "0007".
            writer.WriteLine(Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
            writer.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
            writer.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo.ToString());
            // Dates use a fixed pattern with the invariant culture, so CarregaDados can read them
            // back with ParseExact regardless of the machine's culture.
            writer.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture));

            // For failed sends this is the service's Nota value, which the consultations compare
            // against "0".
            writer.WriteLine(respPlugin.Nota);
            writer.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos.ToString());
            writer.WriteLine(respPlugin.autenticidade);
            writer.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture));
            writer.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.OptanteSimplesNacional);
            writer.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.IncentivoFiscal);
            if (xmlNfse != null) writer.WriteLine(xmlNfse); else writer.WriteLine("");
            if (consultaLoteRpsResposta != null) writer.WriteLine(consultaLoteRpsResposta);
            writer.Close();
        }

        /// <summary>
        /// Reads a record in GravaDados order. A missing file makes StreamReader throw, and a date
        /// line that does not match the pattern makes ParseExact throw.
        /// </summary>
        private Dados CarregaDados(string chave)
        {
            Log.WriteLine("CarregaDados (chave): " + chave);
            Dados dados = new Dados();
            StreamReader reader = new StreamReader(CaminhoLote(chave));

            dados.NumeroRps = reader.ReadLine();
            dados.serie = reader.ReadLine();
            dados.tipo = reader.ReadLine();
            dados.EmissaoRps = DateTime.ParseExact(reader.ReadLine(), "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);

            dados.NumeroNota = reader.ReadLine();
            dados.valorNota = reader.ReadLine();
            dados.autenticacao = reader.ReadLine();
            dados.EmissaoNota = DateTime.ParseExact(reader.ReadLine(), "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            dados.OptanteSimplesNacional = reader.ReadLine();
            dados.IncentivoFiscal = reader.ReadLine();
            if (!reader.EndOfStream) dados.xmlNfse = reader.ReadLine(); else dados.xmlNfse = null;
            // Records from successful sends have no twelfth line, so this yields null for them.
            if (!reader.EndOfStream) dados.xmlConsultarLoteErros = reader.ReadLine(); else dados.xmlConsultarLoteErros = null;

            reader.Close();

            return dados;
        }
    }
}
