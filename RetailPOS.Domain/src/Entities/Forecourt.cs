using RetailPOS.Domain.Common;

namespace RetailPOS.Domain.Entities;

// Forecourt-controller link (automatic tank gauge, dispenser controller). The services keep these
// tables (data reset clears them) but no code reads or writes their fields yet, so they hold only
// the common columns.

public class AtgAlarm : BaseEntity
{
}

public class AtgDelivery : BaseEntity
{
}

public class AtgTankReading : BaseEntity
{
}

public class FusionSale : BaseEntity
{
}

public class FusionTotalReading : BaseEntity
{
}
