namespace local_api.Models.AuthModels;

public class LoginStatusModel
{
    /// <summary>
    /// True when login succeeded; Role is the role granted.
    /// </summary>
    public bool Status { get; set; }
    public string Role { get; set; }
}
