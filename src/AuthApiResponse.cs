/*
 * Serializable auth reply holding a success flag, error text and token.
 */
using System;

[Serializable]
public class AuthApiResponse
{
    public bool ok;
    public string error;
    public string token;
}
