/*
 * Expands an HTML notification template, treating its first <li>…</li> element as a pattern for
 * one item. The pattern is filled with each well's or contractor's values. The first filled copy
 * replaces the pattern, and each later copy is inserted after the template's last </li>. With no
 * items, the pattern element is removed. Placeholders such as %well_name% are substituted with
 * plain string Replace calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crs.Db;

namespace crs.Helpers
{
    public static class NotificationBodyHelper
    {
        /// <summary>
        /// The template must contain "&lt;li&gt;" followed by "&lt;/li&gt;". Without "&lt;li&gt;",
        /// startIndex is -1, and Substring or Remove throws ArgumentOutOfRangeException.
        /// </summary>
        public static string ModifyWellErrorTemplate(string template, List<CRS_velnenix_well> wells)
        {
            string wellTemplate = String.Empty;
            int startIndex = template.IndexOf("<li>", StringComparison.Ordinal);
            int endIndex = template.IndexOf("</li>", StringComparison.Ordinal) + "</li>".Length;
            bool isFirst = true;
            if (wells.Any())
            {
                wellTemplate = template.Substring(startIndex, (endIndex - startIndex));
                foreach (CRS_velnenix_well well in wells)
                {
                    if (isFirst)
                        template = template.Replace(wellTemplate, ChangeTemplate(wellTemplate, well));
                    else
                        template = template.Insert(template.LastIndexOf("</li>", StringComparison.Ordinal) + "</li>".Length, "\n\t" + ChangeTemplate(wellTemplate, well));
                    isFirst = false;
                }
            }
            else
            {
                template = template.Remove(startIndex, (endIndex - startIndex));
            }
            return template;
        }

        private static string ChangeTemplate(string source, CRS_velnenix_well well)
        {
            // A null name value makes Replace remove its placeholder. The final Replace collapses
            // doubled backslashes and runs after substitution, so it also affects the inserted
            // values.
            return source.Replace("%dzo_id%", well.uidVelnenixCompany.ToString())
          .Replace("%field_id%", well.uidVelnenixLocality.ToString())
          .Replace("%well_id%", well.uidVelnenixGtm.ToString())
          .Replace("%field_name%", well.localityName)
          .Replace("%cluster_name%", well.clusterName)
          .Replace("%well_name%", well.wellName)
          .Replace("\\\\", "\\");
        }

        public static string ModifyContractorsErrorTemplate(string template, IQueryable<REF_company> velnenixVendors)
        {
            // This local function shadows the static ChangeTemplate inside this method. A null
            // vendor name removes the placeholder.
            string ChangeTemplate(string source, string name)
            {
                return source.Replace("%contractor_name%", name);

            }

            string contractorTemplate = string.Empty;
            int startIndex = template.IndexOf("<li>", StringComparison.Ordinal);
            int endIndex = template.IndexOf("</li>", StringComparison.Ordinal) + "</li>".Length;
            var isFirst = true;
            // Any() and the foreach below each enumerate velnenixVendors, so the query runs twice
            // against its source.
            if (velnenixVendors.Any())
            {
                contractorTemplate = template.Substring(startIndex, (endIndex - startIndex));
                foreach (var vendor in velnenixVendors)
                {
                    if (isFirst)
                        template = template.Replace(contractorTemplate, ChangeTemplate(contractorTemplate, vendor.name));
                    else
                        template = template.Insert(template.LastIndexOf("</li>", StringComparison.Ordinal) + "</li>".Length, "\n\t" + ChangeTemplate(contractorTemplate, vendor.name));
                    isFirst = false;
                }
            }
            else
            {
                template = template.Remove(startIndex, (endIndex - startIndex));
            }
            return template;
        }
    }
}
