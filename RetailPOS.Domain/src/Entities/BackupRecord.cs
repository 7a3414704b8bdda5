using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>A backup taken of the database (the data reset keeps this table apart).</summary>
public class BackupRecord : BaseEntity
{
}
