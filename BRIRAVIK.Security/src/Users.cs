/*
 * Reads user names from the data context, either every user or only those whose AARShopCode equals
 * a given code. Each method creates its own context, opens the connection if it is not already
 * open, materializes the names into a list and disposes the context in finally, so the returned
 * list stays usable after the connection is gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRIRAVIK.Data;
using System.Data;

namespace BRIRAVIK.Security
{
    public static class Users
    {

        /// <summary>
        /// Creates a list of usernames
        /// </summary>
        /// <returns>The list of usernames</returns>
        public static List<string> UserNames() {
            LORRANIA6Entities context;
            try {
                context = Database.getEntities();
            } catch (Exception ex) {
                throw ex;
            }
           

            try {
                if (context.Database.Connection.State != ConnectionState.Open) {
                    context.Database.Connection.Open();
                }

                // ToList runs the query before finally disposes the context; returning the query
                // itself would fail when enumerated after disposal.
                return context.Users.Select(u => u.Name).ToList();
            } catch (Exception ex) {
                throw ex;
            } finally {
                context.Dispose();
            }


        }

        /// <summary>
        /// Creates a list of usernames
        /// </summary>
        /// <param name="ShopCode"></param>
        /// <returns>The list of usernames</returns>
        public static List<string> UserNames(string ShopCode)
        {
            LORRANIA6Entities context;
            try
            {
                context = Database.getEntities();
            }
            catch (Exception ex)
            {
                throw ex;
            }


            try
            {
                if (context.Database.Connection.State != ConnectionState.Open)
                {
                    context.Database.Connection.Open();
                }

                return context.Users.Where(u => u.AARShopCode == ShopCode).Select(u => u.Name).ToList();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                context.Dispose();
            }


        }
    }
}
