/*
 * Keeps a model only when it is hearted, open to other users and has a license object whose
 * avatar-use answer is Allow; a null model or missing license is rejected.
 */
using Pixiv.VroidSdk.Api.DataModel;

/// <summary>
/// お気に入り（hearts）一覧のうち、迎えユースケースでアバターに使えるモデルだけを残す。
/// </summary>
public static class VroidHubHeartModelFilter
{
    public static bool IsHeartedAndAvatarUsable(CharacterModel model)
    {
        if (model == null || !model.is_hearted)
        {
            return false;
        }

        if (!model.is_other_users_available)
        {
            return false;
        }

        if (model.license == null)
        {
            return false;
        }

        return model.license.WhatCanUseAvatar() == EnumLicense.Allow;
    }
}
