/*
 * Fetches every page of the signed-in user's hearts list, then keeps only the models the heart
 * filter accepts. Each page is first requested directly through the SDK's internal client,
 * obtained by reflection. If that client cannot be reached, or the direct request fails, the same
 * page is requested through DefaultApi.GetHearts instead. Later pages are followed through next
 * links into one shared list, deduplicated by id. The success callback runs once, after the last
 * page.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Pixiv.VroidSdk;
using Pixiv.VroidSdk.Api;
using Pixiv.VroidSdk.Api.DataModel;
using Pixiv.VroidSdk.Networking;
using Pixiv.VroidSdk.Oauth;
using Pixiv.VroidSdk.Utility;

/// <summary>
/// お気に入り一覧（hearts API）の取得。GET /api/hearts。
/// </summary>
public static class VroidHubHeartsApi
{
    private const string HeartsPath = "/api/hearts";

    public static void FetchAll(
        DefaultApi api,
        ISdkConfig config,
        int count,
        Action<List<CharacterModel>> onSuccess,
        Action<ApiErrorFormat> onError)
    {
        // One list instance is passed to every page callback, so all pages append to the same
        // result.
        List<CharacterModel> accumulated = new List<CharacterModel>();
        FetchPage(api, config, count, null, accumulated, (models) =>
        {
            // Filtering runs once after pagination ends, so the next links follow the unfiltered
            // hearts.
            onSuccess?.Invoke(FilterHeartedAvatarUsable(models));
        }, onError);
    }

    private static void FetchPage(
        DefaultApi api,
        ISdkConfig config,
        int count,
        string maxId,
        List<CharacterModel> accumulated,
        Action<List<CharacterModel>> onSuccess,
        Action<ApiErrorFormat> onError)
    {
        var client = GetApiRequestable(api);
        if (client == null)
        {
            // When the client is unavailable the request goes through the public SDK call instead.
            FetchPageWithSdk(api, count, maxId, accumulated, onSuccess, onError);
            return;
        }

        HttpParam param = BuildHeartsParams(config, count, maxId);
        // A failed direct request is not reported; that page is retried through the SDK, which
        // carries its own error callback.
        client.ApiConnection(HeartsPath, param, null, null).GetAsync(
            (response) => HandleResponse(client, response, accumulated, onSuccess, onError),
            (_) => FetchPageWithSdk(api, count, maxId, accumulated, onSuccess, onError));
    }

    private static HttpParam BuildHeartsParams(ISdkConfig config, int count, string maxId)
    {
        HttpParam param = new HttpParam();
        param.AddField("application_id", config.Credential.ApplicationId);
        param.AddField("count", count.ToString());
        param.AddField("characterization_allowed_user", "everyone");

        // The first call passes a null cursor, so max_id is sent only when resuming from a given
        // id.
        if (!string.IsNullOrEmpty(maxId))
        {
            param.AddField("max_id", maxId);
        }

        return param;
    }

    private static void HandleResponse(
        IApiRequestable client,
        IHttpResponse response,
        List<CharacterModel> accumulated,
        Action<List<CharacterModel>> onSuccess,
        Action<ApiErrorFormat> onError)
    {
        try
        {
            // Exceptions thrown while converting the response are caught below and reported with
            // their message only.
            WithLink<List<CharacterModel>> result = ResponseUtil.ConvertResponse<List<CharacterModel>>(client, response);
            AppendUnique(accumulated, result.Data);

            if (result.Link?.next != null)
            {
                FollowNextLink(result.Link.next, accumulated, onSuccess, onError);
                return;
            }

            onSuccess?.Invoke(accumulated);
        }
        catch (Exception ex)
        {
            onError?.Invoke(new ApiErrorFormat { message = ex.Message });
        }
    }

    private static void FetchPageWithSdk(
        DefaultApi api,
        int count,
        string maxId,
        List<CharacterModel> accumulated,
        Action<List<CharacterModel>> onSuccess,
        Action<ApiErrorFormat> onError)
    {
        Action<List<CharacterModel>, ApiLinksFormat> onPage = (models, links) =>
        {
            AppendUnique(accumulated, models);

            if (links?.next != null)
            {
                FollowNextLink(links.next, accumulated, onSuccess, onError);
                return;
            }

            onSuccess?.Invoke(accumulated);
        };

        // The SDK's overload without a cursor is used for the first page.
        if (string.IsNullOrEmpty(maxId))
        {
            api.GetHearts(count, onPage, onError);
        }
        else
        {
            api.GetHearts(count, maxId, onPage, onError);
        }
    }

    /// <summary>
    /// Calls itself once for each further page. An error on any page goes to onError, and nothing
    /// collected so far is delivered.
    /// </summary>
    private static void FollowNextLink(
        ApiLink nextLink,
        List<CharacterModel> accumulated,
        Action<List<CharacterModel>> onSuccess,
        Action<ApiErrorFormat> onError)
    {
        nextLink.RequestLink<List<CharacterModel>>(
            (models, links) =>
            {
                AppendUnique(accumulated, models);

                if (links?.next != null)
                {
                    FollowNextLink(links.next, accumulated, onSuccess, onError);
                    return;
                }

                onSuccess?.Invoke(accumulated);
            },
            onError);
    }

    private static List<CharacterModel> FilterHeartedAvatarUsable(List<CharacterModel> models)
    {
        List<CharacterModel> filtered = new List<CharacterModel>();
        if (models == null)
        {
            return filtered;
        }

        foreach (CharacterModel model in models)
        {
            if (VroidHubHeartModelFilter.IsHeartedAndAvatarUsable(model))
            {
                filtered.Add(model);
            }
        }

        return filtered;
    }

    private static IApiRequestable GetApiRequestable(DefaultApi api)
    {
        // Reads the non-public instance field "_client" declared on ApiBase. If the field is
        // absent or holds another type, the result is null.
        FieldInfo clientField = typeof(ApiBase).GetField("_client", BindingFlags.Instance | BindingFlags.NonPublic);
        return clientField?.GetValue(api) as IApiRequestable;
    }

    private static void AppendUnique(List<CharacterModel> target, List<CharacterModel> source)
    {
        if (source == null)
        {
            return;
        }

        foreach (CharacterModel model in source)
        {
            // Entries without an id are dropped because id is the deduplication key.
            if (model == null || string.IsNullOrEmpty(model.id))
            {
                continue;
            }

            // The first occurrence wins, so ids a,b then b,c yield a,b,c. Each check scans the
            // whole list, so cost grows quadratically with the number of hearts.
            if (!target.Exists((existing) => existing.id == model.id))
            {
                target.Add(model);
            }
        }
    }
}
