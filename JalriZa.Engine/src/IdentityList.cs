/*
 * Produces one row per review group of a job, combining its replacement text, role, project
 * identity and review problems. The replacement comes from the first occurrence's mask. For
 * project jobs, name groups whose mask has no identity state are resolved through the project
 * store, and an unresolved one is flagged as a possible duplicate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalriZa.Core;

namespace JalriZa.Engine;

public static class IdentityList
{
    /// <summary>
    /// Aggregates unique review groups, stable IDs and source-page/masked-image
    /// locations.
    /// </summary>
    public static IdentityListRow[] Build(Job job, LocalStore store)
    {
        var plan = new ReplacementPlan(job, store);
        var projects = new Projects(store);
        var textOutput = TextDocument.Supports(job.Source);
        return Review.Groups(job).Select(group =>
        {
            var role = job.GroupRoles?.GetValueOrDefault(group.Key) ?? "";
            string replacement;
            string? problem = null;
            string? identity = null;
            bool possibleDuplicate = false;
            var isName = group.Kind == "name";
            bool assignmentRequired;
            try
            {
                // An InvalidOperationException yields a placeholder. An InvalidDataException is
                // caught only for names in a project job; in other cases it propagates out of
                // Build.
                replacement = plan.For(group.Occurrences[0].Mask, textOutput) ?? "〔已遮蔽〕";
            }
            catch (InvalidOperationException error)
            {
                replacement = "待指定";
                problem = error.Message;
            }
            catch (InvalidDataException error) when (isName && job.ProjectId != null)
            {
                replacement = "待確認"; problem = error.Message;
            }
            assignmentRequired = job.ProjectId != null &&
                group.Occurrences[0].Mask.IdentityState == null && group.Kind == "name";
            if (assignmentRequired && !string.IsNullOrEmpty(group.Canonical))
            {
                // The job's group role is discarded here, so only a resolved project item can
                // supply the role.
                role = "";
                try
                {
                    var item = projects.Resolve(job, group.Occurrences[0].Mask);
                    role = item.Role ?? "";
                    identity = item.Id;
                }
                // Keep the first problem found for this row.
                catch (InvalidOperationException reference) { problem ??= reference.Message; }
                catch (InvalidDataException metadata) { problem ??= metadata.Message; }
            }
            // A default role for this exact spelling may correspond to several
            // people. Keep every occurrence visible and require an explicit merge;
            // treating the spelling as one person would under-redact a split name.
            possibleDuplicate = assignmentRequired && identity == null;

            string? reviewProblem = null;
            // Review problems apply only to name groups with at least one occurrence on a page
            // that was not removed, and a pending identity takes precedence.
            if (isName && group.Occurrences.Any(o => !job.Pages[o.Page].Removed))
            {
                if (group.Occurrences[0].Mask.IdentityState == "pending")
                    reviewProblem = "來源人物待指定";
                else if (possibleDuplicate || problem != null)
                    reviewProblem = "人物對應待確認";
            }

            return new IdentityListRow(group.Key, group.Canonical, replacement, role, group.Kind,
                group.Occurrences.Count(o => o.Mask.Enabled && !job.Pages[o.Page].Removed),
                group.Occurrences.Count, group.Occurrences.Select(o => new IdentityLocation(
                    o.Page, o.Mask.Id, job.Pages[o.Page].Location ?? $"第 {o.Page + 1} 頁")).ToArray(),
                problem, identity, possibleDuplicate, reviewProblem);
        }).ToArray();
    }
}
