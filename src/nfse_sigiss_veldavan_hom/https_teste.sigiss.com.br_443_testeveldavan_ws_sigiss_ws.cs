namespace nfse_sigiss_veldavan_hom
{
	using System.Diagnostics;
	using System.Xml.Serialization;
	using System;
	using System.Web.Services.Protocols;
	using System.ComponentModel;
	using System.Web.Services;
	using nfse_sigiss_veldavan;
	
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("SharpDevelop", "4.4.1.9729-7196a277")]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Web.Services.WebServiceBindingAttribute(Name="WebService SigISSBinding", Namespace="urn:sigiss_ws")]
	[System.Xml.Serialization.SoapIncludeAttribute(typeof(tcEstruturaDescricaoErros))]
	public class WebServiceSigISS : System.Web.Services.Protocols.SoapHttpClientProtocol {
		public WebServiceSigISS() {
			this.Url = "https://teste.sigiss.com.br:443/testeveldavan/ws/sigiss_ws.php";
		}
		
		[System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:sigiss_ws#GerarNota", RequestNamespace="urn:sigiss_ws", ResponseNamespace="urn:sigiss_ws")]
		[return: System.Xml.Serialization.SoapElementAttribute("RetornoNota")]
		public tcRetornoNota GerarNota(tcDescricaoRps DescricaoRps, out tcEstruturaDescricaoErros[] DescricaoErros) {
			object[] results = this.Invoke("GerarNota", new object[] {
						DescricaoRps});
			DescricaoErros = ((tcEstruturaDescricaoErros[])(results[1]));
			return ((tcRetornoNota)(results[0]));
		}
		
		public System.IAsyncResult BeginGerarNota(tcDescricaoRps DescricaoRps, System.AsyncCallback callback, object asyncState) {
			return this.BeginInvoke("GerarNota", new object[] {
						DescricaoRps}, callback, asyncState);
		}
		
		public tcRetornoNota EndGerarNota(System.IAsyncResult asyncResult, out tcEstruturaDescricaoErros[] DescricaoErros) {
			object[] results = this.EndInvoke(asyncResult);
			DescricaoErros = ((tcEstruturaDescricaoErros[])(results[1]));
			return ((tcRetornoNota)(results[0]));
		}
		
		[System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:sigiss_ws#GerarNota_assinada", RequestNamespace="urn:sigiss_ws", ResponseNamespace="urn:sigiss_ws")]
		[return: System.Xml.Serialization.SoapElementAttribute("RetornoNota")]
		public tcRetornoNota GerarNota_assinada(string xml, out tcEstruturaDescricaoErros[] DescricaoErros) {
			object[] results = this.Invoke("GerarNota_assinada", new object[] {
						xml});
			DescricaoErros = ((tcEstruturaDescricaoErros[])(results[1]));
			return ((tcRetornoNota)(results[0]));
		}
		
		public System.IAsyncResult BeginGerarNota_assinada(string xml, System.AsyncCallback callback, object asyncState) {
			return this.BeginInvoke("GerarNota_assinada", new object[] {
						xml}, callback, asyncState);
		}
		
		public tcRetornoNota EndGerarNota_assinada(System.IAsyncResult asyncResult, out tcEstruturaDescricaoErros[] DescricaoErros) {
			object[] results = this.EndInvoke(asyncResult);
			DescricaoErros = ((tcEstruturaDescricaoErros[])(results[1]));
			return ((tcRetornoNota)(results[0]));
		}
		
		[System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:sigiss_ws#CancelarNota", RequestNamespace="urn:sigiss_ws", ResponseNamespace="urn:sigiss_ws")]
		[return: System.Xml.Serialization.SoapElementAttribute("RetornoNota")]
		public tcRetornoNota CancelarNota(tcDadosPrestador DadosPrestador, tcDescricaoCancelaNota DescricaoCancelaNota, out tcEstruturaDescricaoErros[] DescricaoErros) {
			object[] results = this.Invoke("CancelarNota", new object[] {
						DadosPrestador,
						DescricaoCancelaNota});
			DescricaoErros = ((tcEstruturaDescricaoErros[])(results[1]));
			return ((tcRetornoNota)(results[0]));
		}
		
		public System.IAsyncResult BeginCancelarNota(tcDadosPrestador DadosPrestador, tcDescricaoCancelaNota DescricaoCancelaNota, System.AsyncCallback callback, object asyncState) {
			return this.BeginInvoke("CancelarNota", new object[] {
						DadosPrestador,
						DescricaoCancelaNota}, callback, asyncState);
		}
		
		public tcRetornoNota EndCancelarNota(System.IAsyncResult asyncResult, out tcEstruturaDescricaoErros[] DescricaoErros) {
			object[] results = this.EndInvoke(asyncResult);
			DescricaoErros = ((tcEstruturaDescricaoErros[])(results[1]));
			return ((tcRetornoNota)(results[0]));
		}
		
		[System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:sigiss_ws#CancelarNota_assinada", RequestNamespace="urn:sigiss_ws", ResponseNamespace="urn:sigiss_ws")]
		[return: System.Xml.Serialization.SoapElementAttribute("RetornoNota")]
		public tcRetornoNota CancelarNota_assinada(string xml, out tcEstruturaDescricaoErros[] DescricaoErros) {
			object[] results = this.Invoke("CancelarNota_assinada", new object[] {
						xml});
			DescricaoErros = ((tcEstruturaDescricaoErros[])(results[1]));
			return ((tcRetornoNota)(results[0]));
		}
		
		public System.IAsyncResult BeginCancelarNota_assinada(string xml, System.AsyncCallback callback, object asyncState) {
			return this.BeginInvoke("CancelarNota_assinada", new object[] {
						xml}, callback, asyncState);
		}
		
		public tcRetornoNota EndCancelarNota_assinada(System.IAsyncResult asyncResult, out tcEstruturaDescricaoErros[] DescricaoErros) {
			object[] results = this.EndInvoke(asyncResult);
			DescricaoErros = ((tcEstruturaDescricaoErros[])(results[1]));
			return ((tcRetornoNota)(results[0]));
		}
		
		[System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:sigiss_ws#ConsultarNotaValida", RequestNamespace="urn:sigiss_ws", ResponseNamespace="urn:sigiss_ws")]
		[return: System.Xml.Serialization.SoapElementAttribute("RetornoNota")]
		public tcRetornoNota ConsultarNotaValida(tcDadosConsultaNota DadosConsultaNota, out tcEstruturaDescricaoErros[] DescricaoErros) {
			object[] results = this.Invoke("ConsultarNotaValida", new object[] {
						DadosConsultaNota});
			DescricaoErros = ((tcEstruturaDescricaoErros[])(results[1]));
			return ((tcRetornoNota)(results[0]));
		}
		
		public System.IAsyncResult BeginConsultarNotaValida(tcDadosConsultaNota DadosConsultaNota, System.AsyncCallback callback, object asyncState) {
			return this.BeginInvoke("ConsultarNotaValida", new object[] {
						DadosConsultaNota}, callback, asyncState);
		}
		
		public tcRetornoNota EndConsultarNotaValida(System.IAsyncResult asyncResult, out tcEstruturaDescricaoErros[] DescricaoErros) {
			object[] results = this.EndInvoke(asyncResult);
			DescricaoErros = ((tcEstruturaDescricaoErros[])(results[1]));
			return ((tcRetornoNota)(results[0]));
		}
		
		[System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:sigiss_ws#ConsultarNotaPrestador", RequestNamespace="urn:sigiss_ws", ResponseNamespace="urn:sigiss_ws")]
		[return: System.Xml.Serialization.SoapElementAttribute("DadosNota")]
		public tcDadosNota ConsultarNotaPrestador(tcDadosPrestador DadosPrestador, int Nota, out tcEstruturaDescricaoErros[] DescricaoErros) {
			object[] results = this.Invoke("ConsultarNotaPrestador", new object[] {
						DadosPrestador,
						Nota});
			DescricaoErros = ((tcEstruturaDescricaoErros[])(results[1]));
			return ((tcDadosNota)(results[0]));
		}
		
		public System.IAsyncResult BeginConsultarNotaPrestador(tcDadosPrestador DadosPrestador, int Nota, System.AsyncCallback callback, object asyncState) {
			return this.BeginInvoke("ConsultarNotaPrestador", new object[] {
						DadosPrestador,
						Nota}, callback, asyncState);
		}
		
		public tcDadosNota EndConsultarNotaPrestador(System.IAsyncResult asyncResult, out tcEstruturaDescricaoErros[] DescricaoErros) {
			object[] results = this.EndInvoke(asyncResult);
			DescricaoErros = ((tcEstruturaDescricaoErros[])(results[1]));
			return ((tcDadosNota)(results[0]));
		}
		
		[System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:sigiss_ws#gerateste", RequestNamespace="urn:sigiss_ws", ResponseNamespace="urn:sigiss_ws")]
		[return: System.Xml.Serialization.SoapElementAttribute("retorno")]
		public string gerateste(int dado) {
			object[] results = this.Invoke("gerateste", new object[] {
						dado});
			return ((string)(results[0]));
		}
		
		public System.IAsyncResult Begingerateste(int dado, System.AsyncCallback callback, object asyncState) {
			return this.BeginInvoke("gerateste", new object[] {
						dado}, callback, asyncState);
		}
		
		public string Endgerateste(System.IAsyncResult asyncResult) {
			object[] results = this.EndInvoke(asyncResult);
			return ((string)(results[0]));
		}
	}
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("SharpDevelop", "4.4.1.9729-7196a277")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.SoapTypeAttribute(Namespace="urn:sigiss_ws")]
	public class tcDescricaoRps {
		
		public int ccm;
		
		public string cnpj;
		
		public string senha;
		
		public int crc;

		[System.Xml.Serialization.SoapIgnoreAttribute()]
		public bool crcSpecified;
		
		public string crc_estado;
		
		public string aliquota_simples;
		
		public string id_sis_legado;
		
		public int servico;
		
		public string situacao;
		
		public string valor;
		
		public string @base;
		
		public string descricaoNF;
		
		public int tomador_tipo;
		
		public string tomador_cnpj;
		
		public string tomador_email;
		
		public string tomador_email2;
		
		public string tomador_email3;
		
		public string tomador_ie;
		
		public string tomador_im;
		
		public string tomador_razao;
		
		public string tomador_fantasia;
		
		public string tomador_endereco;
		
		public string tomador_numero;
		
		public string tomador_complemento;
		
		public string tomador_bairro;
		
		public string tomador_CEP;
		
		public string tomador_cod_cidade;
		
		public string tomador_fone;
		
		public string tomador_ramal;
		
		public string tomador_fax;
		
		public int rps_num;

		[System.Xml.Serialization.SoapIgnoreAttribute()]
		public bool rps_numSpecified;
		
		public string rps_serie;
		
		public int rps_dia;

		[System.Xml.Serialization.SoapIgnoreAttribute()]
		public bool rps_diaSpecified;
		
		public int rps_mes;

		[System.Xml.Serialization.SoapIgnoreAttribute()]
		public bool rps_mesSpecified;
		
		public int rps_ano;

		[System.Xml.Serialization.SoapIgnoreAttribute()]
		public bool rps_anoSpecified;
		
		public int natureza_operacao;

		[System.Xml.Serialization.SoapIgnoreAttribute()]
		public bool natureza_operacaoSpecified;
		
		public string intermediario_cnpj;
		
		public string intermediario_email;
		
		public string intermediario_ie;
		
		public string intermediario_im;
		
		public string intermediario_razao;
		
		public string intermediario_endereco;
		
		public string intermediario_numero;
		
		public string intermediario_complemento;
		
		public string intermediario_bairro;
		
		public string intermediario_CEP;
		
		public string intermediario_cod_cidade;
		
		public string intermediario_fone;
		
		public int vencimento_dia;

		[System.Xml.Serialization.SoapIgnoreAttribute()]
		public bool vencimento_diaSpecified;
		
		public int vencimento_mes;

		[System.Xml.Serialization.SoapIgnoreAttribute()]
		public bool vencimento_mesSpecified;
		
		public int vencimento_ano;

		[System.Xml.Serialization.SoapIgnoreAttribute()]
		public bool vencimento_anoSpecified;
	}
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("SharpDevelop", "4.4.1.9729-7196a277")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.SoapTypeAttribute(Namespace="urn:sigiss_ws")]
	public class tcDadosNota {
		
		public int nota;
		
		public string id_sis_legado;
		
		public string autenticidade;
		
		public string dt_conversao;
		
		public int num_rps;

		[System.Xml.Serialization.SoapIgnoreAttribute()]
		public bool num_rpsSpecified;
		
		public string serie_rps;
		
		public string emissao_rps;
		
		public string prestador_razao;
		
		public string prestador_endereco;
		
		public int prestador_numero;
		
		public string prestador_complemento;
		
		public string prestador_bairro;
		
		public string prestador_cidade;
		
		public string prestador_estado;
		
		public int prestador_cep;
		
		public string prestador_email;
		
		public string valor;
		
		public string @base;
		
		public int servico;
		
		public string aliquota_atividade;
		
		public string iss;
		
		public string cnpj_tomador;
		
		public int razao_tomador;
		
		public string endereco_tomador;
		
		public int numero_tomador;
		
		public string complemento_tomador;
		
		public string bairro_tomador;
		
		public int cidade_tomador;
		
		public int estado_tomador;
		
		public int cep_tomador;
		
		public string email_tomador;
		
		public string descricao;
		
		public string ISSRetido;
		
		public string StatusNFe;
		
		public string situacao;
		
		public int OpcaoSimples;
		
		public string LinkImpressao;
	}
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("SharpDevelop", "4.4.1.9729-7196a277")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.SoapTypeAttribute(Namespace="urn:sigiss_ws")]
	public class tcDadosConsultaNota {
		
		public int nota;
		
		public string serie;
		
		public string valor;
		
		public int prestador_ccm;
		
		public int prestador_cnpj;
		
		public string autenticidade;
	}
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("SharpDevelop", "4.4.1.9729-7196a277")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.SoapTypeAttribute(Namespace="urn:sigiss_ws")]
	public class tcDescricaoCancelaNota {
		
		public int nota;
		
		public string motivo;
		
		public string email;
	}
}
