/*
 * Tests for the work punch screen. With ST001 the screen shows a plain remarks box; with ST002 it
 * shows a server-defined form of typed fields. The tests type and tap through text commands, then
 * check the rendered screen text and the single punch the server receives. The last test calls the
 * private FillReadonlyQuery through reflection and checks the SQL it builds, both as text and by
 * running it in the phone's database.
 */
using System.Reflection;
using com.ralsarix.ralsarix;
using Xunit;

namespace NorviRo.Tests
{
    public class WorkPunchTests
    {
        [Fact]
        public void RemarksAreRequiredUpTo250CharactersAndCloseAsksFirst()
        {
            TestPhone.Register("ST001", "111111");
            TestPhone.Do("gps 6.9272 79.8613");
            TestPhone.Do("tap WorkPunchFrame");
            // Saving with empty remarks shows an error and sends nothing.
            Assert.Contains("Label error: Remarks cannot be blank.", TestPhone.Do("tap SaveWorkPunch"));
            // 251 characters is one over the 250 limit.
            TestPhone.Do("type WorkPunchRemarks " + new string('x', 251));
            Assert.Contains("Label error: Remarks can have maximum 250 characters.", TestPhone.Do("tap SaveWorkPunch"));
            // Closing asks first: No keeps the WorkPunch screen, and Yes returns to MainPage.
            Assert.Contains("[alert] Alert!: Do you really want to exit?  <Yes> <No>", TestPhone.Do("tap CloseAbout"));
            Assert.Contains("== WorkPunch ==", TestPhone.Do("answer No"));
            TestPhone.Do("tap CloseAbout");
            Assert.Contains("== MainPage ==", TestPhone.Do("answer Yes"));

            TestPhone.Do("tap WorkPunchFrame");
            TestPhone.Do("type WorkPunchRemarks Visited the client");
            TestPhone.Do("tap SaveWorkPunch");
            TestPhone.Do("wait 3");
            // The wait gives the send time to finish. Single also proves that the earlier rejected
            // saves sent no punch.
            var punch = Assert.Single(TestPhone.Server.Punches);
            // A remarks punch goes up as InOut 2 with the typed text.
            Assert.Equal((2, "Visited the client"), (punch.InOut, punch.WorkPunchRemarks));
        }

        [Fact]
        public void ServerFormShowsEachFieldTypeValidatesItAndGoesUpAsTheRemarks()
        {
            TestPhone.Register("ST002", "222222");
            TestPhone.Do("gps 6.9272 79.8613");
            string form = TestPhone.Do("tap WorkPunchFrame");
            // Each view is listed by its field number, with the state it opens in: field 5
            // disabled, the check box unticked and the combo boxes unchosen.
            foreach (string view in new[] { "Label WorkPunchLabel: Customer Visit Report", "Frame 1\n    CustomEntry", "DatePicker 3: ", "CheckBox 4: [ ]",
                "Frame 5\n    CustomEntry: __ (disabled)", "Button 6: [Shop Photo]", "RadioButton 7_3: ( ) Collection", "SfComboBox 9: <choose>",
                "SfComboBox 10: <choose>", "  Frame 11\n    Label: Item *", "Button Add11: [Add Items]" })
                Assert.Contains(view, form);

            // An empty save flags required fields 1, 7 and 13.
            string required = TestPhone.Do("tap SaveWorkPunch");
            Assert.Contains("Label Error1: This field is required", required);
            Assert.Contains("Label Error7: This field is required", required);
            Assert.Contains("Label Error13: This field is required", required);
            // Each type command returns the screen, so the check runs as the value is typed.
            Assert.Contains("Label Error1: Enter a valid Customer Name", TestPhone.Do("type 1 A1"));
            Assert.Contains("Label Error2: Maximum Decimals allowed is 2", TestPhone.Do("type 2 12.345"));
            Assert.Contains("Label Error2: Maximum value should be 1000000", TestPhone.Do("type 2 2000000"));
            Assert.Contains("Label Error13: Maximum Decimals allowed is 0", TestPhone.Do("type 13 1.5"));
            // Ticking check box 4 enables field 5, whose "(disabled)" mark is gone.
            Assert.Contains("Frame 5\n    CustomEntry: __\n", TestPhone.Do("tap 4"));

            // "tap Collection" picks a radio option. Fields 12 and 13 fill the grid's first row.
            foreach (string command in new[] { "type 1 Acme Traders", "type 2 1500.50", "type 5 call back", "tap Collection", "type 8 500",
                "type 9 Cheque", "type 12 Pens", "type 13 10" })
                TestPhone.Do(command);
            Assert.Contains("== MainPage ==", TestPhone.Do("tap SaveWorkPunch"));
            TestPhone.Do("wait 3");
            var values = Assert.Single(TestPhone.Server.Punches).FormValues;
            // The ticked box goes up as "1", the order value as its typed text, and the grid as
            // bracketed Item and Quantity pairs.
            Assert.Equal(("Acme Traders", "1500.50", "1", "call back", "Collection", "Cheque", "[Item=Pens; Quantity=10]"),
                (values["Customer Name"], values["Order Value"], values["Follow-up Needed"], values["Follow-up Notes"], values["Purpose"], values["Payment Mode"], values["Items"]));

            TestPhone.Do("tap WorkPunchFrame");
            TestPhone.Do("tap Add11");
            TestPhone.Do("tap Add11");
            // The grid opens with one row, so two adds make 3. The third add is refused.
            Assert.Contains("Label Error11: At most 3 rows are required", TestPhone.Do("tap Add11"));
        }

        [Fact]
        public void GridWithAReadonlyQueryOpensAndItsRuleTurnsAddOff()
        {
            TestPhone.Register("ST002", "222222");
            // The rule is set on the user data before the form opens, so the Items grid is built
            // with it.
            MainPage.UserData.workPunchForm.workPunchFields.Find(f => f.fieldName == "Items").readonlyQuery = "{Follow-up Needed}=1";
            TestPhone.Do("gps 6.9272 79.8613");
            Assert.Contains("Button Add11: [Add Items]\n", TestPhone.Do("tap WorkPunchFrame"));
            // Ticking field 4 makes "{Follow-up Needed}=1" true, which disables Add.
            Assert.Contains("Button Add11: [Add Items] (disabled)", TestPhone.Do("tap 4"));
        }

        [Fact]
        public void ReadonlyQueryTakesNumbersBareTextQuotedAndRawInsideQuotes()
        {
            // Gives the phone a database for the ExecuteInt calls below.
            TestPhone.StartFresh();
            MethodInfo fill = typeof(WorkPunch).GetMethod("FillReadonlyQuery", BindingFlags.NonPublic | BindingFlags.Static);
            // The arguments are the query, the placeholder to replace and the field's value.
            string Fill(string query, string value) => (string)fill.Invoke(null, new object[] { query, "{Field}", value });

            // A number goes in bare but wrapped in parentheses, so -5 stays one value.
            Assert.Equal("(-5)<0", Fill("{Field}<0", "-5"));
            // Unquoted text is quoted, and an inner quote is doubled.
            Assert.Equal("'O''Brien'='x'", Fill("{Field}='x'", "O'Brien"));
            // When the placeholder already sits inside quotes, only the inner quote is doubled and
            // no quotes are added.
            Assert.Equal("'O''Brien'<>'x'", Fill("'{Field}'<>'x'", "O'Brien"));
            // A null value becomes empty text.
            Assert.Equal("''<>'Collection'", Fill("'{Field}'<>'Collection'", null));
            // The database evaluates 1500.50>1000 as 1.
            Assert.Equal(1, RalsaRixDatabase.ExecuteInt("Select " + Fill("{Field}>1000", "1500.50")));
            // 'O''Brien'='x' is false, so it gives 0.
            Assert.Equal(0, RalsaRixDatabase.ExecuteInt("Select " + Fill("'{Field}'='x'", "O'Brien")));
        }
    }
}
