/*
 * Client proxy that sends document-literal SOAP calls to the update service, each posted to the
 * inherited Url: one fetches an application's update description, one fetches a file's bytes, and
 * three send upload calls.
 */
namespace MelmeRel.soapUpdate
{
	using System.Web.Services;
	using System.Web.Services.Protocols;
	using System.Web.Services.Description;

	/// <summary>
	/// Client proxy of the update web service (Main.asmx)
	/// </summary>
	[WebServiceBinding(Name="UpServiceSoap", Namespace="http://tempuri.org/")]
	public class UpService : SoapHttpClientProtocol
	{
		/// <summary>
		/// With the wrapped style, the parameter names become the request's XML element names, so
		/// renaming AppId or debug changes the message the service receives.
		/// </summary>
		[SoapDocumentMethod("http://tempuri.org/GetUpdate", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=SoapBindingUse.Literal, ParameterStyle=SoapParameterStyle.Wrapped)]
		public cUpdate GetUpdate(int AppId, string debug)
		{
			// Invoke finds this method's SOAP metadata by the name given, so that name must match
			// the C# method name; element 0 of the result array is the return value.
			return (cUpdate)this.Invoke("GetUpdate", new object[] {AppId, debug})[0];
		}

		[SoapDocumentMethod("http://tempuri.org/GetFile", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=SoapBindingUse.Literal, ParameterStyle=SoapParameterStyle.Wrapped)]
		public byte[] GetFile(int AppId, string debug, string FileName)
		{
			return (byte[])this.Invoke("GetFile", new object[] {AppId, debug, FileName})[0];
		}

		[SoapDocumentMethod("http://tempuri.org/UploadStart", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=SoapBindingUse.Literal, ParameterStyle=SoapParameterStyle.Wrapped)]
		public void UploadStart(string CustId, string AppId)
		{
			// The void calls discard Invoke's result; a SOAP fault surfaces as an exception.
			this.Invoke("UploadStart", new object[] {CustId, AppId});
		}

		[SoapDocumentMethod("http://tempuri.org/UploadData", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=SoapBindingUse.Literal, ParameterStyle=SoapParameterStyle.Wrapped)]
		public void UploadData(int Pos, byte[] Data)
		{
			this.Invoke("UploadData", new object[] {Pos, Data});
		}

		[SoapDocumentMethod("http://tempuri.org/UploadEnd", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=SoapBindingUse.Literal, ParameterStyle=SoapParameterStyle.Wrapped)]
		public void UploadEnd()
		{
			this.Invoke("UploadEnd", new object[0]);
		}
	}
}
