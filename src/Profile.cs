/// <summary>
/// Settings sent to the client; Import is passed unchanged to --config.
/// </summary>
static class Profile {
    public const string Host = "rust.soporte.example";
    public const string Relay = "rust.soporte.example";
    public const string Key = "75unD7+LBrbzRElix87kuLfyLm2ZCLVkDIJYDy7j48I=";
    public const string Import =
        "QfiIiOikGchJCLi0TS4Qja3kHRZpUSEtmVMNkWy0GT5ZGT1t2N4gXasVkU6JmcCx0K3Qkb1VzNiojI5V2aiwiIt92Yu4Wdt92YuV2YuQ3c1JnI6ISehxWZyJCLi02bj5ib112bj5WZj5CdzVnciojI0N3boJye";
}
