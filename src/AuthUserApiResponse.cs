/*
 * Serializable reply pairing a success flag with user data or error text.
 */
using System;

[Serializable]
public class AuthUserApiResponse
{
    public bool ok;
    public UserData user;
    public string error;
}
