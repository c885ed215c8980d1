using System;

namespace SetupLibrary.Branovik
{
	/// <summary>
	/// SNMPVersions
	/// </summary>
	enum SNMPVersions
	{
		/// <summary>
		/// Explicit values, so casting to int gives 1 or 2.
		/// </summary>
		V1 = 1,
		V2 = 2
	};
	/// specifies if range are specifed in IP Range format or 
	/// they get specifed using IP Addresses & NetMasks
	enum RangeType
	{
		IPRange,
		IPAddressNetmask
	};
}
