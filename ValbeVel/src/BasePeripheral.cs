/*
 * Plain data holder for a peripheral's Id and Rssi value.
 */
using System;

namespace ValbeVel
{
	public class BasePeripheral
	{
		public String Id{ get; set; }
		public int Rssi{ get; set; }
	}
}
