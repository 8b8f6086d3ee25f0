namespace ObtaLia.Shared;

/// <summary>
/// Yeni kurulumlar için "kaç bilgisayara kadar ücretsiz?" ayarı isteği.
/// </summary>
public sealed class FirstUserLicenseCampaignRequest
{
    /// <summary>
    /// When built through the parameterless constructor, an omitted value stays true, so the
    /// campaign is on unless turned off explicitly.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Ücretsiz kullanıcı üst sınırı.</summary>
    public int UserLimit { get; set; } = 60;

    public int LicenseDays { get; set; } = 365;

    /// <summary>
    /// true: daha uzun tam lisans varsa kısaltma.
    /// false: kural ne olursa olsun belirlenen güne uzat.
    /// </summary>
    public bool PreserveLongerLicenses { get; set; } = true;

    /// <summary>
    /// False unless set, while PreserveLongerLicenses defaults to true.
    /// </summary>
    public bool ExtendFromCurrent { get; set; }
}

/// <summary>
/// Kampanyanın sonucu ve lisans özeti.
/// </summary>
public sealed class FirstUserLicenseCampaignResponse
{
    public bool Enabled { get; set; }
    public int UserLimit { get; set; }
    public int LicenseDays { get; set; }
    public int CurrentUserCount { get; set; }
    public int EligibleUserCount { get; set; }
    public int RemainingCampaignSlots { get; set; }
    public DateTimeOffset? UpdatedUtc { get; set; }
    public int UpdatedDeviceCount { get; set; }
}
