// Stand-in for the municipality's SigISS web service, which can't be had here: a loopback HTTP
// server that answers the SOAP 1.1 RPC/encoded operations GerarNota and CancelarNota for one
// provider, written from the generated client's types (src/nfse_sigiss_veldavan). It keeps the
// invoices it issues in memory, numbered from 1 in each run.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;

namespace sigiss_ws
{
    public class ServidorSigISS
    {
        private const string SOAP = "http://schemas.xmlsoap.org/soap/envelope/";

        private class Nota
        {
            public string cnpj;
            public string autenticidade;
            public Dictionary<string, string> recebido;
            public bool cancelada;
            public string motivo;
        }

        private class Erro
        {
            public int id;
            public string DescricaoErro;
            public Erro(int id, string DescricaoErro)
            {
                this.id = id;
                this.DescricaoErro = DescricaoErro;
            }
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly string endereco;
        private readonly string ccm;
        private readonly string cnpj;
        private readonly string senha;
        private readonly Dictionary<int, Nota> notas = new Dictionary<int, Nota>();

        public ServidorSigISS(int porta, string ccm, string cnpj, string senha)
        {
            // Serves plain HTTP on loopback, while the production and homologation addresses the
            // plug-in returns are HTTPS.
            endereco = "http://127.0.0.1:" + porta + "/";
            this.ccm = ccm;
            this.cnpj = cnpj;
            this.senha = senha;
            listener.Prefixes.Add(endereco);
        }

        public static void Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("uso: sigiss_ws <porta> <ccm> <cnpj> <senha>");
                Environment.Exit(1);
            }
            ServidorSigISS servidor = new ServidorSigISS(int.Parse(args[0]), args[1], args[2], args[3]);
            servidor.Inicia();
            Console.WriteLine("SigISS (stand-in) em " + servidor.endereco);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Inicia()
        {
            listener.Start();
            Thread atendimento = new Thread(Atende);
            atendimento.IsBackground = true;
            atendimento.Start();
        }

        public void Para()
        {
            listener.Close();
        }

        /// <summary>
        /// The fields of the GerarNota request from which the invoice was issued, as received.
        /// </summary>
        public Dictionary<string, string> Recebido(int nota)
        {
            lock (notas) return notas[nota].recebido;
        }

        private void Atende()
        {
            while (true)
            {
                HttpListenerContext contexto;
                try { contexto = listener.GetContext(); }
                catch (Exception) { return; }
                string resposta;
                try
                {
                    resposta = Responde(contexto.Request);
                }
                catch (Exception e)
                {
                    contexto.Response.StatusCode = 500;
                    resposta = "<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"" + SOAP + "\"><SOAP-ENV:Body><SOAP-ENV:Fault><faultcode>SOAP-ENV:Client</faultcode><faultstring>" + SecurityElement.Escape(e.Message) + "</faultstring></SOAP-ENV:Fault></SOAP-ENV:Body></SOAP-ENV:Envelope>";
                }
                byte[] bytes = Encoding.UTF8.GetBytes(resposta);
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.ContentLength64 = bytes.Length;
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
        }

        private string Responde(HttpListenerRequest requisicao)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(requisicao.InputStream);
            XmlNamespaceManager nsm = new XmlNamespaceManager(doc.NameTable);
            nsm.AddNamespace("soap", SOAP);
            XmlElement corpo = (XmlElement)doc.SelectSingleNode("/soap:Envelope/soap:Body", nsm);
            XmlElement operacao = (XmlElement)corpo.SelectSingleNode("*[1]");

            // Each parameter either holds its fields or, as Mono's client sends it, points with
            // href="#id" at a multi-ref element beside the operation in the Body.
            Dictionary<string, Dictionary<string, string>> parametros = new Dictionary<string, Dictionary<string, string>>();
            foreach (XmlNode no in operacao.ChildNodes)
            {
                XmlElement parametro = no as XmlElement;
                if (parametro == null) continue;
                XmlElement valor = parametro;
                string href = parametro.GetAttribute("href");
                if (href.StartsWith("#"))
                    valor = (XmlElement)corpo.SelectSingleNode("*[@id='" + href.Substring(1) + "']");
                Dictionary<string, string> campos = new Dictionary<string, string>();
                foreach (XmlNode campo in valor.ChildNodes)
                    if (campo is XmlElement) campos[campo.LocalName] = campo.InnerText;
                parametros[parametro.LocalName] = campos;
            }

            List<Erro> erros = new List<Erro>();
            Nota nota = null;
            int numero = 0;
            lock (notas)
            {
                if (operacao.LocalName == "GerarNota")
                    numero = GerarNota(parametros["DescricaoRps"], erros, out nota);
                else if (operacao.LocalName == "CancelarNota")
                    numero = CancelarNota(parametros["DadosPrestador"], parametros["DescricaoCancelaNota"], erros, out nota);
                else
                    throw new InvalidOperationException("Operacao nao atendida: " + operacao.LocalName);
            }

            StringBuilder xml = new StringBuilder();
            xml.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            xml.Append("<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"" + SOAP + "\" xmlns:SOAP-ENC=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:tns=\"urn:sigiss_ws\">");
            xml.Append("<SOAP-ENV:Body SOAP-ENV:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">");
            xml.Append("<ns1:" + operacao.LocalName + "Response xmlns:ns1=\"urn:sigiss_ws\">");
            xml.Append("<RetornoNota xsi:type=\"tns:tcRetornoNota\">");
            xml.Append(Campo("Resultado", "int", erros.Count == 0 ? "1" : "0"));
            xml.Append(Campo("Nota", "int", numero.ToString()));
            xml.Append(Campo("autenticidade", "string", nota != null ? nota.autenticidade : ""));
            xml.Append(Campo("LinkImpressao", "string", nota != null ? endereco + "imprimir?nota=" + numero + "&autenticidade=" + nota.autenticidade : ""));
            xml.Append("</RetornoNota>");
            xml.Append("<DescricaoErros xsi:type=\"SOAP-ENC:Array\" SOAP-ENC:arrayType=\"tns:tcEstruturaDescricaoErros[" + erros.Count + "]\">");
            foreach (Erro erro in erros)
            {
                xml.Append("<item xsi:type=\"tns:tcEstruturaDescricaoErros\">");
                xml.Append(Campo("id", "int", erro.id.ToString()));
                xml.Append(Campo("DescricaoProcesso", "string", operacao.LocalName));
                xml.Append(Campo("DescricaoErro", "string", erro.DescricaoErro));
                xml.Append("</item>");
            }
            xml.Append("</DescricaoErros>");
            xml.Append("</ns1:" + operacao.LocalName + "Response></SOAP-ENV:Body></SOAP-ENV:Envelope>");
            return xml.ToString();
        }

        private static string Campo(string nome, string tipo, string valor)
        {
            return "<" + nome + " xsi:type=\"xsd:" + tipo + "\">" + SecurityElement.Escape(valor) + "</" + nome + ">";
        }

        private static string Le(Dictionary<string, string> campos, string nome)
        {
            string valor;
            return campos.TryGetValue(nome, out valor) ? valor.Trim() : "";
        }

        private void ConferePrestador(Dictionary<string, string> dados, List<Erro> erros)
        {
            if (Le(dados, "ccm") != ccm || Le(dados, "cnpj") != cnpj || Le(dados, "senha") != senha)
                erros.Add(new Erro(1, "Prestador nao autorizado: ccm, cnpj ou senha invalidos"));
        }

        private int GerarNota(Dictionary<string, string> rps, List<Erro> erros, out Nota nota)
        {
            nota = null;
            ConferePrestador(rps, erros);
            int servico;
            if (!int.TryParse(Le(rps, "servico"), out servico) || servico == 0)
                erros.Add(new Erro(2, "Codigo de servico nao informado"));
            // The amount comes with a decimal comma, as in "830,00".
            NumberFormatInfo virgula = new NumberFormatInfo();
            virgula.NumberDecimalSeparator = ",";
            decimal valor;
            if (!decimal.TryParse(Le(rps, "valor"), NumberStyles.AllowDecimalPoint, virgula, out valor) || valor <= 0)
                erros.Add(new Erro(3, "Valor da nota invalido: " + Le(rps, "valor")));
            if (Le(rps, "descricaoNF") == "")
                erros.Add(new Erro(4, "Descricao da nota nao informada"));
            if (erros.Count > 0) return 0;

            // Invoices are numbered from 1 and never removed, so the next number follows the count.
            int numero = notas.Count + 1;
            nota = new Nota();
            nota.cnpj = Le(rps, "cnpj");
            nota.recebido = rps;
            // The authenticity code is a digest of the invoice's own data.
            string dados = numero + "|" + nota.cnpj + "|" + Le(rps, "valor") + "|" + Le(rps, "tomador_cnpj") + "|" + Le(rps, "descricaoNF");
            byte[] hash = SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(dados));
            nota.autenticidade = BitConverter.ToString(hash, 0, 4).Replace("-", "");
            notas[numero] = nota;
            return numero;
        }

        private int CancelarNota(Dictionary<string, string> prestador, Dictionary<string, string> cancela, List<Erro> erros, out Nota nota)
        {
            ConferePrestador(prestador, erros);
            int numero;
            int.TryParse(Le(cancela, "nota"), out numero);
            if (!notas.TryGetValue(numero, out nota) || nota.cnpj != Le(prestador, "cnpj"))
                erros.Add(new Erro(5, "Nota " + numero + " nao emitida para este prestador"));
            else if (nota.cancelada)
                erros.Add(new Erro(6, "Nota " + numero + " ja cancelada"));
            if (erros.Count > 0)
            {
                nota = null;
                return 0;
            }
            nota.cancelada = true;
            nota.motivo = Le(cancela, "motivo");
            return numero;
        }
    }
}
