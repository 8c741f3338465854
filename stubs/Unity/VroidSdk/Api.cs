// Stand-in for the Pixiv VRoid SDK API client (Pixiv.VroidSdk.Api: IApiRequestable, ApiBase, DefaultApi).
// Routes on the API host (responses: see DataModel.cs), each with "Authorization: Bearer" and "X-Api-Version: 11":
//   GET /api/account                          -> {"data": Account}
//   GET /api/character_models/{id}            -> {"data": {"character_model": CharacterModel}}
//   GET /api/hearts?count=N[&max_id=ID]       -> {"data": [CharacterModel, ...], "_links": {"next": {"href": "/api/hearts?count=N&max_id=ID"}}}
//       (the project's own call adds application_id=...&characterization_allowed_user=everyone)
// Success and error callbacks run on the main thread.
using System;
using System.Collections.Generic;
using Pixiv.VroidSdk.Api.DataModel;
using Pixiv.VroidSdk.Networking;
using Pixiv.VroidSdk.Oauth;
using Pixiv.VroidSdk.Utility;

namespace Pixiv.VroidSdk.Api
{
    public interface IApiRequestable
    {
        /// <summary>A GET on path (relative to the API host, or an absolute URL) with the stored token.</summary>
        ApiRequest ApiConnection(string path, HttpParam query, Dictionary<string, string> headers, Action<float> onProgress);
    }

    public abstract class ApiBase
    {
        private readonly IApiRequestable _client;

        protected ApiBase(IApiRequestable client) { _client = client; }

        internal IApiRequestable Requester => _client;

        internal static void Request<T>(IApiRequestable client, string path, HttpParam query,
            Action<T, ApiLinksFormat> onSuccess, Action<ApiErrorFormat> onError)
        {
            client.ApiConnection(path, query, null, null).GetAsync(response =>
            {
                WithLink<T> result;
                try { result = ResponseUtil.ConvertResponse<T>(client, response); }
                catch (Exception e) { onError?.Invoke(new ApiErrorFormat { message = e.Message }); return; }
                onSuccess?.Invoke(result.Data, result.Link);
            }, e => onError?.Invoke(new ApiErrorFormat { message = e.Message }));
        }
    }

    public sealed class DefaultApi : ApiBase
    {
        public DefaultApi(Client client) : base(client) { }

        public void GetAccount(Action<Account> onSuccess, Action<ApiErrorFormat> onError) =>
            Request<Account>(Requester, "/api/account", null, (a, _) => onSuccess?.Invoke(a), onError);

        public void GetCharacterModels(string id, Action<CharacterModelDetail> onSuccess, Action<ApiErrorFormat> onError) =>
            Request<CharacterModelDetail>(Requester, "/api/character_models/" + Uri.EscapeDataString(id), null, (d, _) => onSuccess?.Invoke(d), onError);

        public void GetHearts(int count, Action<List<CharacterModel>, ApiLinksFormat> onSuccess, Action<ApiErrorFormat> onError) =>
            GetHearts(count, null, onSuccess, onError);

        public void GetHearts(int count, string maxId, Action<List<CharacterModel>, ApiLinksFormat> onSuccess, Action<ApiErrorFormat> onError)
        {
            var query = new HttpParam();
            query.AddField("count", count.ToString());
            if (!string.IsNullOrEmpty(maxId)) query.AddField("max_id", maxId);
            Request(Requester, "/api/hearts", query, onSuccess, onError);
        }
    }
}
