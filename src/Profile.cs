/// <summary>
/// Settings sent to the client; Import is passed unchanged to --config.
/// </summary>
static class Profile {
    public const string Host = "rust.soporte.example";
    public const string Relay = "rust.soporte.example";
    public const string Key = "75unD7+LBrbzRElix87kuLfyLm2ZCLVkDIJYDy7j48I=";
    public const string Import =
        "QfiIiOikGchJCLi0TS4Qja3kHRZpUSEtmVMNkWy0GT5ZGT1t2N4gXasVkU6JmcCx0K3Qkb1VzNiojI5V2aiwiIlxGctFGel5SZ0J3bw92cuQ3c1JnI6ISehxWZyJCLiUGbw1WY4VmLlRncvB3bz5CdzVnciojI0N3boJye";
}
