/*
 * Serializable purchase reply holding only a success flag and error text.
 */
using System;

[Serializable]
public class PurchaseRcApiResponse
{
    public bool ok;
    public string error;
}
