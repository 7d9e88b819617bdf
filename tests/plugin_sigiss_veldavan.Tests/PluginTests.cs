using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;
using sigiss_ws;
using Xunit;

namespace plugin_sigiss_veldavan.Tests
{
    // Each test runs the plug-in as the gateway does, against a new SigISS stand-in (so its
    // invoices are numbered from 1) and in a new folder for lotes/.
    public class PluginTests : IDisposable
    {
        // A self-signed certificate for CN=127.0.0.1.
        private const string CERTIFICADO = "MIIBfTCCASOgAwIBAgIUITiayGOQiAueDT315nkT6oYmEdQwCgYIKoZIzj0EAwIwFDESMBAGA1UEAwwJMTI3LjAuMC4xMB4XDTI2MTIxMzE4MjM0MloXDTM2MTIxMDE4MjM0MlowFDESMBAGA1UEAwwJMTI3LjAuMC4xMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEdjgrrcvdSc6iF9K8/WFrUm6kEWYtGyYVS0UXGR/rVAR8rxAYcEyILElORVJQu0KmBG1COtTZxq+Nk+UHYNXYfaNTMFEwHQYDVR0OBBYEFO40u5GSVvPTYrPejPcsJHg3SdHCMB8GA1UdIwQYMBaAFO40u5GSVvPTYrPejPcsJHg3SdHCMA8GA1UdEwEB/wQFMAMBAf8wCgYIKoZIzj0EAwIDSAAwRQIgW9NZPlB9lbSS2+uxxc18NNbvcCUt4jeJJTRHjSTfyZsCIQCWcKQhcsK8YsO1l6nYNyQSr8yd59WS5ZTqlm7nkKpBWg==";

        private readonly IPluginSolucao plugin = new plugins.plugin_sigiss_veldavan();
        private readonly ServidorSigISS servidor;
        private readonly string url;
        private readonly string pasta = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Resolved from the test binaries' folder and not from the current directory, because the
        /// constructor moves the current directory to pasta.
        /// </summary>
        private readonly string amostras = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "amostras");

        public PluginTests()
        {
            // Binding port 0 lets the system choose a free loopback port; the listener is stopped
            // right away so that the server can take that port.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            // The server issues an invoice only when the ccm, cnpj and senha it receives equal
            // these three values.
            servidor = new ServidorSigISS(porta, "12345", "11222333000181", "segredo");
            servidor.Inicia();
            url = "http://127.0.0.1:" + porta + "/";
            Directory.CreateDirectory(pasta);
            // The current directory is process-wide, so anything the plug-in writes to a relative
            // path lands in this test's own folder.
            Directory.SetCurrentDirectory(pasta);
        }

        public void Dispose()
        {
            servidor.Para();
            // Leaves pasta before deleting it, since Windows will not delete a directory that is a
            // process's current directory.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(pasta, true);
        }

        /// <summary>
        /// Takes a sample name without its extension: "EnviarLoteRps" reads
        /// amostras/EnviarLoteRps.xml.
        /// </summary>
        private T Le<T>(string amostra)
        {
            using (StreamReader leitor = new StreamReader(Path.Combine(amostras, amostra + ".xml")))
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
        }

        private static XmlDocument Xml(string resposta)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(resposta);
            return doc;
        }

        // The text of the first element at the path of local names, such as "InfNfse/Numero".
        private static string Valor(XmlDocument doc, string caminho)
        {
            XmlNode no = doc.SelectSingleNode("//*[local-name()='" + caminho.Replace("/", "']/*[local-name()='") + "']");
            Assert.True(no != null, caminho + " ausente em " + doc.OuterXml);
            Assert.Equal("http://www.abrasf.org.br/nfse.xsd", no.NamespaceURI);
            return no.InnerText;
        }

        /// <summary>
        /// Fits the plug-in operations that take envio, url, certificado and resposta, so their
        /// method groups can be passed to Chama; the synchronous send has two more parameters and
        /// needs Sincrono.
        /// </summary>
        private delegate void Operacao<T>(T envio, string url, X509Certificate2 certificado, ref string resposta);

        // Calls an operation as the gateway does and gives its answer.
        private string Chama<T>(Operacao<T> operacao, T envio)
        {
            string resposta = "";
            operacao(envio, url, null, ref resposta);
            return resposta;
        }

        private string Envia(BeltaroEnviarLoteRpsEnvio envio)
        {
            return Chama(plugin.BeltaroEnviarLoteRps, envio);
        }

        private string Sincrono(BeltaroEnviarLoteRpsEnvio envio)
        {
            string resposta = "";
            plugin.BeltaroEnviarLoteRpsSincrono(envio, url, null, 3, 1000, ref resposta);
            return resposta;
        }

        private tcInfDeclaracaoPrestacaoServico Rps(BeltaroEnviarLoteRpsEnvio envio)
        {
            // The first RPS of the lote, so every sample read through Rps needs at least one.
            return envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
        }

        [Fact]
        public void RetornaURLs_DaProducaoEDaHomologacao()
        {
            string producao = "", homologacao = "";
            plugin.RetornaURLs(ref producao, ref homologacao);
            Assert.StartsWith("https://veldavan.sigiss.com.br/", producao);
            Assert.StartsWith("https://teste.sigiss.com.br/", homologacao);
        }

        [Fact]
        public void EnviarLoteRps_RespondeNumeroLoteEProtocolo()
        {
            XmlDocument resposta = Xml(Envia(Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps")));
            Assert.Equal("1", Valor(resposta, "EnviarLoteRpsResposta/NumeroLote"));
            Assert.Equal("1", Valor(resposta, "EnviarLoteRpsResposta/Protocolo"));
        }

        [Fact]
        public void EnviarLoteRpsSincrono_RespondeSituacao4ComANotaEmitida()
        {
            XmlDocument resposta = Xml(Sincrono(Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRpsSincrono")));
            Assert.Equal("4", Valor(resposta, "ConsultarLoteRpsResposta/Situacao"));
            Assert.Equal("1", Valor(resposta, "InfNfse/Numero"));
            // The RPS number, taken from the sample, differs from the invoice number, so mixing up
            // the two would fail here.
            Assert.Equal("2", Valor(resposta, "IdentificacaoRps/Numero"));
        }

        [Fact]
        public void ConsultarLoteRps_AposEnvioRecusado_DaSituacao3ComCadaErroDoServico()
        {
            BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps");
            envio.Credenciais.Senha = "errada";
            Rps(envio).Servico.Discriminacao = "";
            // The send's own answer is ignored, and the refusal shows only through the later
            // ConsultarLoteRps.
            Envia(envio);
            XmlDocument resposta = Xml(Chama(plugin.BeltaroConsultarLoteRps, Le<BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps")));
            Assert.Equal("3", Valor(resposta, "ConsultarLoteRpsResposta/Situacao"));
            XmlNodeList codigos = resposta.GetElementsByTagName("Codigo", "http://www.abrasf.org.br/nfse.xsd");
            Assert.Equal(new[] { "E1", "E4" }, new[] { codigos[0].InnerText, codigos[1].InnerText });
        }

        [Fact]
        public void ConsultarNfseRps_DaANotaDoRps()
        {
            Envia(Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps"));
            XmlDocument resposta = Xml(Chama(plugin.BeltaroConsultarNfseRps, Le<BeltaroConsultarNfseRpsEnvio>("ConsultarNfseRps")));
            Assert.Equal("1", Valor(resposta, "ConsultarNfseRpsResposta/CompNfse/Nfse/InfNfse/Numero"));
            Assert.Equal("A", Valor(resposta, "IdentificacaoRps/Serie"));
        }

        [Fact]
        public void ConsultarNfse_DaANotaComOsValoresCalculados()
        {
            BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps");
            // The line break checks that the description comes back unchanged after the round trip
            // through the service.
            Rps(envio).Servico.Discriminacao = "Manutencao\nde equipamentos";
            Envia(envio);
            XmlDocument resposta = Xml(Chama(plugin.BeltaroConsultarNfse, Le<BeltaroConsultarNfseEnvio>("ConsultarNfse")));
            Assert.Equal("1", Valor(resposta, "ListaNfse/CompNfse/Nfse/InfNfse/Numero"));
            Assert.Equal("Manutencao\nde equipamentos", Valor(resposta, "Servico/Discriminacao"));
            // 1000 less 100 of deductions and 50 of unconditional discount.
            Assert.Equal("850.00", Valor(resposta, "ValoresNfse/BaseCalculo"));
            // 1000 less 42.50 of withheld ISS, 61.50 of federal withholdings and 50 of discount.
            Assert.Equal("846.00", Valor(resposta, "ValoresNfse/ValorLiquidoNfse"));
        }

        [Fact]
        public void CancelarNfse_ConfirmaUmaVezEDepoisTrazARecusaDoServico()
        {
            Envia(Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps"));
            XmlDocument resposta = Xml(Chama(plugin.BeltaroCancelarNfse, Le<BeltaroCancelarNfseEnvio>("CancelarNfse")));
            Assert.Equal("1", Valor(resposta, "RetCancelamento/NfseCancelamento/Confirmacao/Pedido/InfPedidoCancelamento/IdentificacaoNfse/Numero"));
            resposta = Xml(Chama(plugin.BeltaroCancelarNfse, Le<BeltaroCancelarNfseEnvio>("CancelarNfse")));
            Assert.Equal("E6", Valor(resposta, "CancelarNfseResposta/ListaMensagemRetorno/MensagemRetorno/Codigo"));
        }

        [Theory]
        [InlineData(1, 42.5, "tt")]
        [InlineData(2, 42.5, "tp")]
        [InlineData(1, 0, "nt")]
        public void Conversao_SituacaoPelaRetencaoEPeloIss(int issRetido, double valorIss, string situacao)
        {
            BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps");
            Rps(envio).Servico.IssRetido = (sbyte)issRetido;
            // The value comes in as a double because C# attributes can't hold decimal constants.
            Rps(envio).Servico.Valores.ValorIss = (decimal)valorIss;
            Envia(envio);
            Assert.Equal(situacao, servidor.Recebido(1)["situacao"]);
        }

        [Fact]
        public void Conversao_ValorEBaseDescontadosComVirgula()
        {
            BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps");
            // Its Specified flag is set as well, which marks the optional discount as present. The
            // sample's 1000 less 100 of deductions, 50 of unconditional discount and these 20
            // gives the 830,00 expected for both valor and base.
            Rps(envio).Servico.Valores.DescontoCondicionado = 20.00m;
            Rps(envio).Servico.Valores.DescontoCondicionadoSpecified = true;
            Envia(envio);
            Assert.Equal("830,00", servidor.Recebido(1)["valor"]);
            Assert.Equal("830,00", servidor.Recebido(1)["base"]);
        }

        [Theory]
        [InlineData(ItemChoiceType.Cnpj, 3304557, "0", "4", "")]
        [InlineData(ItemChoiceType.Cnpj, 3510609, "98765", "3", "98765")]
        [InlineData(ItemChoiceType.Cpf, 3304557, "0", "2", "0")]
        public void Conversao_TipoEInscricaoDoTomador(ItemChoiceType documento, int municipio, string inscricao, string tipo, string enviada)
        {
            BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps");
            tcDadosTomador tomador = Rps(envio).Tomador;
            // Switches only the element name between Cnpj and Cpf; the digits stay the sample's.
            tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = documento;
            tomador.IdentificacaoTomador.InscricaoMunicipal = inscricao;
            tomador.Endereco.CodigoMunicipio = municipio;
            Envia(envio);
            // Tracing the rows: a Cnpj with municipality 3304557 and registration "0" gives type 4
            // and an empty registration, a Cnpj with 3510609 and "98765" gives type 3 and sends
            // "98765", and a Cpf with 3304557 and "0" gives type 2 and sends "0".
            Assert.Equal(tipo, servidor.Recebido(1)["tomador_tipo"]);
            Assert.Equal(enviada, servidor.Recebido(1)["tomador_im"]);
        }

        [Fact]
        public void LoteComZerosAEsquerda_ESalvoEConsultadoPelaMesmaChave()
        {
            BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps");
            // The synchronous send reaches situation 4 only if the plug-in finds the lote again
            // under the same key it saved it with, zeros included.
            envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote = "0042";
            XmlDocument resposta = Xml(Sincrono(envio));
            Assert.Equal("4", Valor(resposta, "ConsultarLoteRpsResposta/Situacao"));
        }

        [Fact]
        public void NumeroLongoDaNota_PerdeOsQuatroPrimeirosCaracteres()
        {
            Envia(Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps"));
            BeltaroConsultarNfseEnvio consulta = Le<BeltaroConsultarNfseEnvio>("ConsultarNfse");
            // Twelve characters lose their first four, leaving "00000001", which is invoice 1; at
            // 1012 thirteen characters leave "000000001", also invoice 1.
            consulta.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = "202600000001";
            Assert.Equal("1", Valor(Xml(Chama(plugin.BeltaroConsultarNfse, consulta)), "InfNfse/Numero"));
            BeltaroCancelarNfseEnvio pedido = Le<BeltaroCancelarNfseEnvio>("CancelarNfse");
            pedido.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = "2026000000001";
            // Success is recognized by the literal unprefixed RetCancelamento tag in the answer.
            Assert.Contains("<RetCancelamento>", Chama(plugin.BeltaroCancelarNfse, pedido));
        }

        [Fact]
        public void ChaveQueSairiaDeLotes_ERecusada()
        {
            BeltaroConsultarLoteRpsEnvio consulta = Le<BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps");
            // A key holding "../" would point outside lotes/, so the call must throw
            // ArgumentException and give no answer.
            consulta.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item = "../11222333000181";
            Assert.Throws<ArgumentException>(() => Chama(plugin.BeltaroConsultarLoteRps, consulta));
        }

        [Fact]
        public void CertificadoDoServidor_SoEAceitoSemErros()
        {
            // A send comes first, so that the plug-in has set its process-wide validation callback
            // by the time it is read.
            Envia(Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps"));
            RemoteCertificateValidationCallback valida = ServicePointManager.ServerCertificateValidationCallback;
            Assert.NotNull(valida);
            X509Certificate2 certificado = new X509Certificate2(Convert.FromBase64String(CERTIFICADO));
            // Sender and chain are null, so the callback must decide from the reported errors
            // alone: a name mismatch is refused and no errors is accepted.
            Assert.False(valida(null, certificado, null, SslPolicyErrors.RemoteCertificateNameMismatch));
            Assert.True(valida(null, certificado, null, SslPolicyErrors.None));
        }
    }
}
