// Stands in for the tax organisation's client library TaxCollectData.Library: the service, its settings and the API calls.
// Routes under the API address: server-information, token, invoices, inquiry (served by stubs/TaxServer).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using TaxCollectData.Library.Business;
using TaxCollectData.Library.Dto.Config;
using TaxCollectData.Library.Dto.Content;
using TaxCollectData.Library.Dto.Properties;
using TaxCollectData.Library.Dto.Transfer;

namespace TaxCollectData.Library
{
    public class TaxApiService
    {
        public static TaxApiService Instance { get; } = new TaxApiService();

        public TaxApis TaxApis { get; private set; }
        public TaxIdGenerator TaxIdGenerator { get; } = new TaxIdGenerator();

        public void Init(string clientId, Pkcs8SignatoryConfig signatoryConfig, NormalProperties properties, string apiUrl, object encryptionConfig, object proxy)
        {
            TaxApis = new TaxApis(clientId, signatoryConfig.PrivateKeyPath, apiUrl);
        }
    }
}

namespace TaxCollectData.Library.Business
{
    public class TaxApis
    {
        private readonly string clientId, keyPath, apiUrl;
        private string token;

        public TaxApis(string clientId, string keyPath, string apiUrl)
        {
            this.clientId = clientId;
            this.keyPath = keyPath;
            this.apiUrl = apiUrl.TrimEnd('/') + "/";
        }

        public ServerInformationModel GetServerInformation()
        {
            using (var client = new WebClient())
                return JsonConvert.DeserializeObject<ServerInformationModel>(client.DownloadString(apiUrl + "server-information"));
        }

        public TokenModel RequestToken()
        {
            string time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            AsymmetricKeyParameter key;
            using (var reader = new StreamReader(keyPath))
                key = (AsymmetricKeyParameter)new PemReader(reader).ReadObject();
            ISigner signer = SignerUtilities.GetSigner("SHA256withRSA");
            signer.Init(true, key);
            byte[] data = Encoding.UTF8.GetBytes(clientId + time);
            signer.BlockUpdate(data, 0, data.Length);
            var model = Post<TokenModel>("token", new { clientId, time, signature = Convert.ToBase64String(signer.GenerateSignature()) });
            token = model.Token;
            return model;
        }

        public HttpResponse<AsyncResponseModel> SendInvoices(List<InvoiceDto> invoices, Dictionary<string, string> headers)
        {
            return new HttpResponse<AsyncResponseModel> { Body = Post<AsyncResponseModel>("invoices", invoices) };
        }

        public List<InquiryResultModel> InquiryByReferenceId(List<string> referenceIds)
        {
            return Post<List<InquiryResultModel>>("inquiry", referenceIds);
        }

        private T Post<T>(string route, object body)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                if (token != null)
                    client.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                return JsonConvert.DeserializeObject<T>(client.UploadString(apiUrl + route, JsonConvert.SerializeObject(body)));
            }
        }
    }
}
