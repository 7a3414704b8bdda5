namespace RetailPOS.Application.DTOs;

/// <summary>Keys of the party and bill fields a bill design can show (BillingCatalog.PartyFields, BillFields); each key is the field's own name.</summary>
public static class BillFields
{
    public const string BillCode = nameof(BillCode);
    public const string CardTyp = nameof(CardTyp);
    public const string Customer = nameof(Customer);
    public const string Issuer = nameof(Issuer);
    public const string Machine = nameof(Machine);
    public const string Operator = nameof(Operator);
    public const string Ref1 = nameof(Ref1);
    public const string Ref2 = nameof(Ref2);
    public const string RefUser1 = nameof(RefUser1);
    public const string RefUser2 = nameof(RefUser2);
    public const string Refid1 = nameof(Refid1);
    public const string Refid2 = nameof(Refid2);
    public const string Register = nameof(Register);
    public const string Remarks = nameof(Remarks);
    public const string TableNo = nameof(TableNo);
}
