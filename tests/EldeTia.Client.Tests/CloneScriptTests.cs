/*
 * Checks two cloning steps: choosing, from a script's literals, the substitution for one clone of
 * a batch, and applying several substitutions to a script in one pass.
 */
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Services;
using EldeTia.Repository.Model;
using EldeTia.Templates.Model;

namespace EldeTia.Client.Tests;

/// <summary>
/// The cloned script text: each clone of a batch gets its own values, and each value is replaced once.
/// </summary>
public class CloneScriptTests
{
    [Fact]
    public void Each_clone_of_a_batch_takes_its_own_variable_value_for_the_inserted_literal()
    {
        // The filter ties the Region column to the ${Region} variable, and each spec maps that
        // variable to its own region.
        var template = new DataTemplate { Tables = [new Table { Filters = [new FilterValue { Column = "Region", Value = "'${Region}'" }] }] };
        var source = new SqlComponent("Reference", "EU");
        CloneSpec Spec(string region) => new(source, "Reference", region, region + ".sql", new() { ["${Region}"] = region }, [], []);
        var specs = new[] { Spec("US"), Spec("CA") };
        var subs = new List<CloneScriptRewriter.Substitution>();

        // With the second spec and the whole batch, the EU literal must be replaced by CA, not by
        // the first spec's US.
        CloneGenerationService.AddSubstitutionsFromScriptLiterals("INSERT INTO [dbo].[Customer] ([Region]) VALUES ('EU');", template, specs[1], specs, subs);

        Assert.Equal("CA", Assert.Single(subs).NewValue);
    }

    [Fact]
    public void A_new_value_that_is_another_substitutions_old_value_is_not_replaced_again()
    {
        // EU becomes US and US becomes CA; replacing in sequence would turn the first literal into
        // CA too, but the expected text keeps it at US.
        var text = CloneScriptRewriter.Rewrite("INSERT INTO [dbo].[Customer] ([Region], [Next]) VALUES ('EU', 'US');",
            [new("EU", "US"), new("US", "CA")]);

        Assert.Equal("INSERT INTO [dbo].[Customer] ([Region], [Next]) VALUES ('US', 'CA');", text);
    }
}
