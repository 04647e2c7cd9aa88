/*
 * Gives the staff list of the tips feature.
 */
using Clients.NewPay.Models;
using System.Collections.Generic;

namespace Plugin.App.Interfaces;

public interface ITipsService
{
	List<Staff> GetStaffList();
}
