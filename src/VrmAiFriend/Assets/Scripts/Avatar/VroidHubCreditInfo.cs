/*
 * Builds the credit text shown for a VRoid Hub model. It decides whether attribution is required,
 * picks an author name, builds the model's page address, and composes a one-line and a multi-line
 * credit string. When both a license object and VRM 1.0 metadata are present, the license object
 * decides whether credit is required.
 */
using System;
using System.Text;
using Pixiv.VroidSdk.Api.DataModel;

/// <summary>
/// VRoid Hub サンプルモデルのクレジット表記。
/// </summary>
public static class VroidHubCreditInfo
{
    /// <summary>
    /// A null model counts as not required, and when a license object exists its answer is final.
    /// The VRM 1.0 credit_notation is consulted only when there is no license object and the
    /// version string is exactly "1.0".
    /// </summary>
    public static bool IsCreditRequired(CharacterModel model)
    {
        if (model == null)
        {
            return false;
        }

        if (model.license != null)
        {
            return model.license.WhatShowCredit() == EnumLicense.RequireAttribution;
        }

        if (model.getVRMVersion() == "1.0")
        {
            return model.latest_character_model_version?.vrm_meta?.vrm10?.credit_notation == "required";
        }

        return false;
    }

    /// <summary>
    /// Fallback order is the uploader's user name, then the character name, then the fixed label
    /// "不明". Empty strings are skipped like nulls.
    /// </summary>
    public static string GetAuthorName(CharacterModel model)
    {
        if (model?.character?.user != null && !string.IsNullOrEmpty(model.character.user.name))
        {
            return model.character.user.name;
        }

        if (model?.character != null && !string.IsNullOrEmpty(model.character.name))
        {
            return model.character.name;
        }

        return "不明";
    }

    public static string BuildHubUrl(CharacterModel model)
    {
        // Both the character id and the model id are needed for a model page. If either is missing
        // the site root is returned instead of a half-built path.
        if (model == null || model.character == null || string.IsNullOrEmpty(model.character.id) || string.IsNullOrEmpty(model.id))
        {
            return "https://hub.vroid.com/";
        }

        return "https://hub.vroid.com/characters/" + model.character.id + "/models/" + model.id;
    }

    public static string BuildOneLine(CharacterModel model)
    {
        if (model == null)
        {
            return string.Empty;
        }

        return VroidHubModelDisplay.Format(model) + " / by " + GetAuthorName(model) + " (VRoid Hub)";
    }

    public static string BuildCreditSection(CharacterModel model)
    {
        if (model == null)
        {
            return string.Empty;
        }

        StringBuilder sb = new StringBuilder();
        sb.AppendLine("【クレジット】");
        sb.AppendLine("作者: " + GetAuthorName(model));
        sb.AppendLine("クレジット表記: " + FormatCreditRequirement(model));

        // TrimEnd drops the newline that the last AppendLine adds, so callers can append their own
        // separator.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// The caller must pass a non-null model, because model.license is read directly below.
    /// BuildCreditSection checks for null first.
    /// </summary>
    private static string FormatCreditRequirement(CharacterModel model)
    {
        if (IsCreditRequired(model))
        {
            return "必要";
        }

        // This checks for the vrm10 object, not the version string. For example, a license of
        // Allow with vrm10 present but credit_notation null gives "未設定", and the license branch
        // below is never reached.
        if (IsVrm10(model))
        {
            string notation = model.latest_character_model_version?.vrm_meta?.vrm10?.credit_notation;
            if (notation == "unnecessary")
            {
                return "不要";
            }

            return "未設定";
        }

        if (model.license != null)
        {
            return FormatEnumLicense(model.license.WhatShowCredit(), "必要", "不要", "未設定");
        }

        return "未設定";
    }

    private static bool IsVrm10(CharacterModel model)
    {
        return model?.latest_character_model_version?.vrm_meta?.vrm10 != null;
    }

    /// <summary>
    /// Allow and the three Require values map to the yes label, Prohibit and Disallow map to the no
    /// label, and any other value maps to the default label.
    /// </summary>
    private static string FormatEnumLicense(EnumLicense value, string yesLabel, string noLabel, string defaultLabel)
    {
        switch (value)
        {
            case EnumLicense.Allow:
            case EnumLicense.RequireAttribution:
            case EnumLicense.RequireLicenseOnRedistribution:
            case EnumLicense.RequireAuthorPermission:
                return yesLabel;
            case EnumLicense.Prohibit:
            case EnumLicense.Disallow:
                return noLabel;
            default:
                return defaultLabel;
        }
    }
}
