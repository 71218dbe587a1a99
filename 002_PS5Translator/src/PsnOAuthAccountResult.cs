using System;using System.Collections.Generic;using System.Linq;using System.Text;using System.Threading.Tasks;namespace PS5Translator.Core.RemotePlay;

/// <summary>
/// Both ID fields hold one value, so build them from the same number.
/// </summary>
public sealed record PsnOAuthAccountResult(
    ulong NumericAccountId,    // chiaki_creds_psn_account_id uint64 (PSID). 0 if extraction failed.
    string AccountIdBase64,    // Base64 of the 8-byte LE uint64.
    string OnlineId
);
