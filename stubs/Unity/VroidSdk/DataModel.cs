// Stand-in for the Pixiv VRoid SDK data model (Pixiv.VroidSdk.Api.DataModel): the JSON bodies of the VRoid Hub
// API, read with System.Text.Json (public fields named as the JSON keys; unknown keys are ignored).
//   Account              {"user": {"id": "u1", "name": "..."}}
//   CharacterModelDetail {"character_model": CharacterModel}
//   CharacterModel       {"id": "m1", "name": "...", "is_hearted": true, "is_other_users_available": true,
//                         "license": CharacterLicense | null,
//                         "latest_character_model_version": {"id": "v1", "vrm_version": "1.0"|"0.0",
//                             "vrm_meta": {"vrm10": VRM10Meta | null}},
//                         "character": {"id": "c1", "name": "...", "user": {"id": "u2", "name": "..."}},
//                         "portrait_image": {"sq150": {"url": "..."}, "sq300": {"url": "..."}, "sq600": {"url": "..."}}}
//   CharacterLicense     {"characterization_allowed_user": "everyone"|"author",
//                         "violent_expression", "sexual_expression", "corporate_commercial_use",
//                         "modification", "redistribution": "allow"|"disallow"|"default",
//                         "personal_commercial_use": "profit"|"nonprofit"|"disallow"|"default",
//                         "credit": "necessary"|"unnecessary"|"default"}
//   VRM10Meta            {"avatar_permission": "everyone"|"onlyAuthor"|"onlySeparatelyLicensedPerson",
//                         "commercial_usage": "corporation"|"personalProfit"|"personalNonProfit",
//                         "modification": "prohibited"|"allowModification"|"allowModificationRedistribution",
//                         "credit_notation": "required"|"unnecessary", "allow_excessively_violent_usage": bool|null,
//                         "allow_excessively_sexual_usage", "allow_political_or_religious_usage",
//                         "allow_antisocial_or_hate_usage", "allow_redistribution": bool|null}
//   list pages           {"data": [...], "_links": {"next": {"href": "<path or absolute URL>"}}}  (no "next" on the last page)
using System;
using Pixiv.VroidSdk.Api;

namespace Pixiv.VroidSdk.Api.DataModel
{
    /// <summary>
    /// License answers. The project spells the credit answers two ways, so ShowCredit is RequireAttribution
    /// and NoShowCredit is Disallow.
    /// </summary>
    public enum EnumLicense
    {
        Unknown, Allow, Deny, AllowCommercial, DoujinOnly,
        RequireAttribution, RequireLicenseOnRedistribution, RequireAuthorPermission, Prohibit, Disallow,
        ShowCredit = RequireAttribution, NoShowCredit = Disallow,
    }

    public class User { public string id; public string name; }
    public class Account { public User user; }
    public class WebImage { public string url; }
    public class PortraitImage { public WebImage sq150; public WebImage sq300; public WebImage sq600; }
    public class Character { public string id; public string name; public User user; }
    public class VrmMeta { public VRM10Meta vrm10; }
    public class CharacterModelVersion { public string id; public string vrm_version; public VrmMeta vrm_meta; }
    public class CharacterModelDetail { public CharacterModel character_model; }

    public class VRM10Meta
    {
        public string avatar_permission, commercial_usage, modification, credit_notation;
        public bool? allow_excessively_violent_usage, allow_excessively_sexual_usage, allow_political_or_religious_usage,
            allow_antisocial_or_hate_usage, allow_redistribution;
    }

    public class CharacterModel
    {
        public string id;
        public string name;
        public bool is_hearted;
        public bool is_other_users_available;
        public CharacterLicense license;
        public CharacterModelVersion latest_character_model_version;
        public Character character;
        public PortraitImage portrait_image;

        public string getVRMVersion() => latest_character_model_version?.vrm_version
            ?? (latest_character_model_version?.vrm_meta?.vrm10 != null ? "1.0" : "0.0");
    }

    public class CharacterLicense
    {
        public string characterization_allowed_user, violent_expression, sexual_expression, corporate_commercial_use,
            personal_commercial_use, modification, redistribution, credit;

        static EnumLicense AllowDeny(string v) => v == "allow" ? EnumLicense.Allow : v == "disallow" ? EnumLicense.Deny : EnumLicense.Unknown;

        public EnumLicense WhatCanUseAvatar() => characterization_allowed_user == "everyone" ? EnumLicense.Allow
            : characterization_allowed_user == "author" ? EnumLicense.Deny : EnumLicense.Unknown;
        public EnumLicense WhatCanUseViolence() => AllowDeny(violent_expression);
        public EnumLicense WhatCanUseSexuality() => AllowDeny(sexual_expression);
        public EnumLicense WhatCanUseCorporateCommercial() => AllowDeny(corporate_commercial_use);
        public EnumLicense WhatCanUsePersonalCommercial() => personal_commercial_use switch
        {
            "profit" => EnumLicense.AllowCommercial,
            "nonprofit" => EnumLicense.DoujinOnly,
            "disallow" => EnumLicense.Deny,
            _ => EnumLicense.Unknown,
        };
        public EnumLicense WhatModification() => AllowDeny(modification);
        public EnumLicense WhatRedistribution() => AllowDeny(redistribution);
        public EnumLicense WhatShowCredit() => credit == "necessary" ? EnumLicense.ShowCredit
            : credit == "unnecessary" ? EnumLicense.NoShowCredit : EnumLicense.Unknown;
    }

    public class ApiErrorFormat { public string message; }
    public class ApiLinksFormat { public ApiLink next; }

    public class WithLink<T>
    {
        public T Data;
        public ApiLinksFormat Link;
    }

    public class ApiLink
    {
        public string href;
        internal IApiRequestable Requester { get; set; }

        /// <summary>Requests the linked page (a {"data": T, "_links": ...} answer).</summary>
        public void RequestLink<T>(Action<T, ApiLinksFormat> onSuccess, Action<ApiErrorFormat> onError) =>
            ApiBase.Request(Requester, href, null, onSuccess, onError);
    }
}
