/*
 * Serializable account record with currency counts and timestamps kept as strings.
 */
using System;

[Serializable]
public class UserData
{
    public int id;
    public string username;
    public string email;
    public int cc;
    public int rc;
    public string created_at;
    public string last_logged_at;
}
