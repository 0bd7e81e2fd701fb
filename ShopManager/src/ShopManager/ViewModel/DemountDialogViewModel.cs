/*
 * Holds the demount dialog's inputs. Operator defaults to the current user, date to the current
 * time, and the operator list to Users.UserNames for that user's shop code, all read once at
 * construction.
 */
using System.Collections.Generic;
using BRIRAVIK.Services.ViewModels;
using System;
using BRIRAVIK.Security;

namespace ShopManager.ViewModel
{
    public class DemountDialogViewModel
    {
        public DemountDisposition Disposition { get; set; }

        public string Operator { get; set; } = CurrentUser.Username;

        public DateTime DemountDate { get; set; } = DateTime.Now;

        public string Comment { get; set; }

        public List<string> AvailableOperators { get; set; } = Users.UserNames(CurrentUser.AARShopCode);
    }
}
