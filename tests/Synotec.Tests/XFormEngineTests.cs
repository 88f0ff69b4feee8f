/*
 * Exercises the XForms engine the way the app joins it: each test builds a FormController from
 * XForm text through Load, moves through it, answers questions and reads the instance back. StepTo
 * and Walk move the controller's own position event by event. Find locates a position through a
 * separate model, without moving the controller and whatever the relevance. Answer reads stored
 * text straight from the instance by XPath. Restoring passes a controller's submission XML back
 * into Load, so a round trip is two Load calls on the same form text. Each test loads its own
 * form, so the tests share no engine state.
 */
using System.Text;
using NRosa.Core.Model;
using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Data;
using NRosa.Core.Model.Data.Helper;
using NRosa.Core.Model.Instance;
using NRosa.Core.Model.Utils;
using NRosa.Form.Api;
using NRosa.Formmanager.View;
using NRosa.Xform.Util;
using NRosa.Xpath;
using ODKCollect.Logic;
using Synotec.Common;
using Synotec.Common.Utils;
using Synotec.Mobile.Workers;

namespace Synotec.Tests;

public class XFormEngineTests
{
    // Written like the designer's layouts: default XForms namespace, h: body, jr: attributes,
    // a <data> instance with a rev, a jr:template repeat and a meta/instanceID preload.
    private const string SurveyForm = """
        <?xml version="1.0" encoding="utf-8"?>
        <h:html xmlns="http://www.w3.org/2002/xforms" xmlns:h="http://www.w3.org/1999/xhtml" xmlns:jr="http://openrosa.org/javarosa">
          <h:head>
            <h:title>Survey</h:title>
            <model>
              <instance>
                <data id="survey" version="1" rev="107">
                  <name/>
                  <age/>
                  <price/>
                  <visit_date/>
                  <colour/>
                  <fruits/>
                  <location/>
                  <adult_note/>
                  <total/>
                  <items jr:template="">
                    <item_name/>
                    <qty>1</qty>
                    <line_total/>
                  </items>
                  <items_total/>
                  <meta>
                    <instanceID/>
                  </meta>
                </data>
              </instance>
              <bind nodeset="/data/name" type="string" required="true()"/>
              <bind nodeset="/data/age" type="int" constraint=". &gt;= 0 and . &lt;= 120" jr:constraintMsg="Enter an age from 0 to 120."/>
              <bind nodeset="/data/price" type="decimal"/>
              <bind nodeset="/data/visit_date" type="date"/>
              <bind nodeset="/data/colour" type="select1"/>
              <bind nodeset="/data/fruits" type="select"/>
              <bind nodeset="/data/location" type="geopoint"/>
              <bind nodeset="/data/adult_note" type="string" relevant="/data/age &gt;= 18"/>
              <bind nodeset="/data/total" type="decimal" readonly="true()" calculate="/data/age * /data/price"/>
              <bind nodeset="/data/items/item_name" type="string"/>
              <bind nodeset="/data/items/qty" type="int" constraint=". &gt; 0" jr:constraintMsg="The quantity must be at least 1."/>
              <bind nodeset="/data/items/line_total" type="decimal" readonly="true()" calculate="../qty * /data/price"/>
              <bind nodeset="/data/items_total" type="decimal" readonly="true()" calculate="sum(/data/items/line_total)"/>
              <bind nodeset="/data/meta/instanceID" type="string" readonly="true()" jr:preload="uid"/>
            </model>
          </h:head>
          <h:body>
            <input ref="/data/name"><label>Name</label></input>
            <input ref="/data/age"><label>Age</label></input>
            <input ref="/data/price"><label>Price</label></input>
            <input ref="/data/visit_date"><label>Date of visit</label></input>
            <select1 ref="/data/colour">
              <label>Colour</label>
              <item><label>Red</label><value>red</value></item>
              <item><label>Blue</label><value>blue</value></item>
            </select1>
            <select ref="/data/fruits">
              <label>Fruits</label>
              <item><label>Apple</label><value>apple</value></item>
              <item><label>Pear</label><value>pear</value></item>
              <item><label>Plum</label><value>plum</value></item>
            </select>
            <input ref="/data/location"><label>Location</label></input>
            <input ref="/data/adult_note"><label>Note for adults</label></input>
            <input ref="/data/total"><label>Total</label></input>
            <group ref="/data/items">
              <label>Items</label>
              <repeat nodeset="/data/items">
                <input ref="/data/items/item_name"><label>Item</label></input>
                <input ref="/data/items/qty"><label>Qty</label></input>
                <input ref="/data/items/line_total"><label>Line total</label></input>
              </repeat>
            </group>
            <input ref="/data/items_total"><label>Items total</label></input>
          </h:body>
        </h:html>
        """;

    /// <summary>
    /// Joins the engine the way FormLoader does: parse the stored layout (the app's file system
    /// keeps text as UTF-16 with a byte order mark, whatever the XML declaration says), form-wide
    /// context, entry model and controller, saved answers through FormLoader.ImportData, then
    /// Initialize.
    /// </summary>
    private static FormController Load(string xform, string savedInstanceXml = null)
    {
        // Encoding.Unicode is UTF-16 little-endian, and its preamble is the two-byte order mark.
        // The mark goes in front of the text bytes, so the parser gets the same bytes the app's
        // store holds, even though the XML declaration says utf-8.
        var stored = new MemoryStream(Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(xform)).ToArray());
        // The empty dictionary gives the parser no external data sources.
        FormDef formDef = XFormUtils.GetFormFromInputStream(stored, new Dictionary<string, IDataSource>(), false);
        // Expressions are evaluated from the instance root's reference. A form without an instance
        // reaches this line with a null root reference, not an exception.
        formDef.SetEvaluationContext(new EvaluationContext(formDef.Instance?.GetRoot()?.GetRef()));
        var fec = new FormEntryController(new FormEntryModel(formDef, false));
        // With saved XML, the answers are imported before Initialize runs. Initialize then gets
        // false as its second argument, where a fresh load gets true. The first test relies on
        // that difference: its restored controller must keep the instanceID the fresh load
        // generated, and its resubmitted XML must be unchanged.
        if (savedInstanceXml != null)
        {
            // ImportData reports success as a bool. Asserting it stops a failed import here,
            // before Initialize runs on a half-filled instance.
            Assert.True(new FormLoader().ImportData(savedInstanceXml, fec));
            formDef.Initialize(null, false, false);
        }
        else
        {
            // On a fresh load, the uid preload fills meta/instanceID; the first test checks that
            // this value parses as a GUID.
            formDef.Initialize(null, true, false);
        }
        return new FormController(fec);
    }

    /// <summary>
    /// Steps to the next question with that data name (the app's StepToNextEvent(true) walk),
    /// adding a repeat instance at the "add another?" prompt when asked to.
    /// </summary>
    private static FormIndex StepTo(FormController fc, string dataName, bool addRepeat = false)
    {
        // The walk goes on from wherever the controller stands and only moves forward, so callers
        // must ask for questions in form order. It returns null when the end of the form comes
        // first; the first test jumps back to the beginning before looking for the adult note, for
        // that reason.
        int evt;
        while ((evt = fc.StepToNextEvent(FormController.STEP_OVER_GROUP)) != FormEntryController.EVENT_END_OF_FORM)
        {
            // At most one row is added per call, because the flag is cleared. Example: from row
            // 1's qty, StepTo("item_name", addRepeat: true) passes line_total, reaches the prompt,
            // adds row 2 and stops at row 2's item_name. Without the flag, the prompt would be
            // stepped past.
            if (evt == FormEntryController.EVENT_PROMPT_NEW_REPEAT && addRepeat)
            {
                fc.NewRepeat();
                addRepeat = false;
                continue;
            }
            // Only question events are matched; group and repeat events pass through. The first
            // question whose data name matches wins, in whichever repeat row it sits.
            if (evt == FormEntryController.EVENT_QUESTION && fc.QuestionPrompt.DataName == dataName)
            {
                return fc.FormIndex;
            }
        }
        return null;
    }

    /// <summary>
    /// The stored text of the node at an absolute path (predicates allowed), null when empty.
    /// </summary>
    private static string Answer(FormController fc, string path)
    {
        // The path is parsed and evaluated against the instance in a context built from the form's
        // own evaluation context. The path must name exactly one node: "/data/items/qty" fails the
        // single-node check once there are two rows, so callers add predicates such as [2].
        var nodes = (XPathNodeset)XPathParseTool.ParseXPath(path).Eval(fc.Instance, new EvaluationContext(fc.FormDef.exprEvalContext, null));
        Assert.Single(nodes.Nodes);
        // The value is turned back into its stored text form by the serializer. A multi-select,
        // for instance, comes back as "apple|plum", as the first test expects.
        IAnswerData value = fc.Instance.ResolveReference(nodes.Nodes[0]).GetValue();
        return value == null ? null : XFormAnswerDataSerializer.SerializeAnswerData(value);
    }

    private static FormController LoadBody(string instance, string binds, string body)
    {
        // The fragments are placed into a fixed page: title "T", an instance root named data with
        // id "t", then the binds after the instance inside the model.
        return Load($"""
            <h:html xmlns="http://www.w3.org/2002/xforms" xmlns:h="http://www.w3.org/1999/xhtml" xmlns:jr="http://openrosa.org/javarosa">
              <h:head><h:title>T</h:title><model><instance><data id="t">{instance}</data></instance>{binds}</model></h:head>
              <h:body>{body}</h:body>
            </h:html>
            """);
    }

    /// <summary>
    /// Walks the whole form once, adding repeat rows at the "add another?" prompts while
    /// addRow says so, and calling answer at each question.
    /// </summary>
    private static void Walk(FormController fc, Func<FormIndex, bool> addRow, Action<FormEntryPrompt> answer = null)
    {
        // Unlike StepTo, the walk always restarts at the beginning of the form and runs to its
        // end.
        fc.JumpToIndex(FormIndex.CreateBeginningOfFormIndex());
        int evt;
        while ((evt = fc.StepToNextEvent(FormController.STEP_OVER_GROUP)) != FormEntryController.EVENT_END_OF_FORM)
        {
            // addRow is asked once at each "add another?" prompt, with the prompt's position.
            // Returning false steps past the prompt, which closes that repeat, so the callback
            // must eventually say no or the walk never ends.
            if (evt == FormEntryController.EVENT_PROMPT_NEW_REPEAT && addRow(fc.FormIndex))
            {
                fc.NewRepeat();
            }
            else if (evt == FormEntryController.EVENT_QUESTION)
            {
                // Prompts that addRow declined fall through both branches and do nothing. Only
                // question events reach the answer callback.
                answer?.Invoke(fc.QuestionPrompt);
            }
        }
    }

    /// <summary>
    /// The position of an existing node, relevant or not.
    /// </summary>
    private static FormIndex Find(FormController fc, string reference)
    {
        // A new FormEntryModel over the same FormDef counts positions on its own, so the
        // controller's current position is untouched. Positions are compared by the text of their
        // references. A first repeat row prints without an index and later rows with one:
        // "/data/person/pname", then "/data/person[2]/pname". So Find("/data/items/qty") means row
        // 1.
        var model = new FormEntryModel(fc.FormDef, false);
        for (FormIndex index = model.IncrementIndex(FormIndex.CreateBeginningOfFormIndex()); !index.IsEndOfFormIndex(); index = model.IncrementIndex(index))
        {
            if (index.GetReference()?.ToString() == reference)
            {
                return index;
            }
        }
        throw new InvalidOperationException("No position " + reference);
    }

    /// <summary>
    /// Records every change flag the engine pushes to a registered question, in order, so the last
    /// test can check which state changes reached which question.
    /// </summary>
    private sealed class Widget : IQuestionWidget
    {
        public List<FormElementStateChange> Heard { get; } = new List<FormElementStateChange>();

        public void RefreshWidget(FormElementStateChange changeFlag)
        {
            Heard.Add(changeFlag);
        }
    }

    [Fact]
    public void FormIsAnsweredThroughFormControllerAndItsInstanceComesBackThroughRestoreDataModel()
    {
        FormController fc = Load(SurveyForm);
        Assert.Equal("Survey", fc.FormTitle);
        // The uid preload filled this on the fresh load. The value is kept so the restored form
        // can be checked against it at the end.
        string instanceId = Answer(fc, "/data/meta/instanceID");
        Assert.True(Guid.TryParse(instanceId, out _));

        FormIndex name = StepTo(fc, "name");
        Assert.Equal("Name", fc.QuestionPrompt.LongText);
        Assert.True(fc.QuestionPrompt.IsRequired);
        // ValidateAnswer only checks and stores nothing; SaveAnswer on the next line stores.
        Assert.Equal(AnswerValidationResult.RequiredButEmpty, fc.ValidateAnswer(name, new StringData("")));
        Assert.True(fc.SaveAnswer(name, new StringData("Ann")));

        // The constraint rejects 130 with the designer's message and stores nothing.
        FormIndex age = StepTo(fc, "age");
        // AnswerQuestion validates first and stores only on OK, so after the refused 130 the age
        // node is still empty.
        Assert.Equal(AnswerValidationResult.ConstraintViolated, fc.AnswerQuestion(age, new IntegerData(130)));
        Assert.Equal("Enter an age from 0 to 120.", fc.QuestionPrompt.ConstraintText);
        Assert.Null(Answer(fc, "/data/age"));
        Assert.Equal(AnswerValidationResult.OK, fc.AnswerQuestion(age, new IntegerData(12)));

        fc.SaveAnswer(StepTo(fc, "price"), new DecimalData(2.5));
        // total calculates age * price = 12 * 2.5 = 30.
        Assert.Equal("30", Answer(fc, "/data/total"));
        fc.SaveAnswer(StepTo(fc, "visit_date"), new DateData(new DateTime(2024, 2, 29)));
        FormIndex colour = StepTo(fc, "colour");
        List<SelectChoice> choices = fc.QuestionPrompt.SelectChoices;
        Assert.Equal(new[] { "red", "blue" }, choices.Select(c => c.Value()));
        // choices[1] is "blue", in the body's item order.
        fc.SaveAnswer(colour, new SelectOneData(new Selection(choices[1])));
        FormIndex fruits = StepTo(fc, "fruits");
        choices = fc.QuestionPrompt.SelectChoices;
        // choices[0] and choices[2] are apple and plum; the restore check later expects
        // "apple|plum".
        fc.SaveAnswer(fruits, new SelectMultiData(new List<Selection> { new Selection(choices[0]), new Selection(choices[2]) }));
        fc.SaveAnswer(StepTo(fc, "location"), new GeoPointData(new GeoPosition { Latitude = -33.86, Longitude = 151.21, Altitude = 5, Accuracy = 12 }, null));

        // At 12 the adult note is not relevant, so the next step passes it.
        Assert.Equal(FormEntryController.EVENT_QUESTION, fc.StepToNextEvent(FormController.STEP_OVER_GROUP));
        // With age 12, the relevant condition age >= 18 is false, so the single step from location
        // skips adult_note and lands on total.
        Assert.Equal("total", fc.QuestionPrompt.DataName);
        Assert.True(fc.QuestionPrompt.IsReadOnly);

        // Two repeat rows, each line total from its own qty, summed outside the repeat.
        fc.SaveAnswer(StepTo(fc, "item_name", addRepeat: true), new StringData("Bolt"));
        // Row 1's qty is found before row 2 exists. The value 0 is refused by the constraint . >
        // 0, and 4 is then stored.
        FormIndex qty = StepTo(fc, "qty");
        Assert.Equal(AnswerValidationResult.ConstraintViolated, fc.ValidateAnswer(qty, new IntegerData(0)));
        Assert.Equal("The quantity must be at least 1.", fc.QuestionPrompt.ConstraintText);
        fc.SaveAnswer(qty, new IntegerData(4));
        // Row 2's qty is never answered, so it keeps the template's default of 1.
        fc.SaveAnswer(StepTo(fc, "item_name", addRepeat: true), new StringData("Nut"));
        Assert.Equal("10", Answer(fc, "/data/items[1]/line_total"));
        Assert.Equal("2.5", Answer(fc, "/data/items[2]/line_total"));
        // The line totals are 4 * 2.5 = 10 and 1 * 2.5 = 2.5. items_total sums them outside the
        // repeat: 12.5.
        Assert.Equal("12.5", Answer(fc, "/data/items_total"));

        // Now an adult: the note is relevant and the total follows the new age.
        fc.SaveAnswer(age, new IntegerData(40));
        // Saving through the index kept earlier recalculates total as 40 * 2.5 = 100.
        Assert.Equal("100", Answer(fc, "/data/total"));
        // The position is past adult_note, and StepTo only moves forward, so the walk starts again
        // from the beginning.
        fc.JumpToIndex(FormIndex.CreateBeginningOfFormIndex());
        FormIndex note = StepTo(fc, "adult_note");
        Assert.NotNull(note);
        fc.SaveAnswer(note, new StringData("Over 18"));

        string xml = fc.GetSubmissionXml(null);
        // The submission XML is fed back through Load's import path. Each pair below is a path and
        // the stored text expected there.
        FormController restored = Load(SurveyForm, xml);
        foreach (var (path, value) in new[]
        {
            ("/data/name", "Ann"), ("/data/age", "40"), ("/data/price", "2.5"), ("/data/visit_date", "2024-02-29"),
            ("/data/colour", "blue"), ("/data/fruits", "apple|plum"), ("/data/adult_note", "Over 18"), ("/data/total", "100"),
            ("/data/items[1]/item_name", "Bolt"), ("/data/items[2]/qty", "1"), ("/data/items_total", "12.5"),
            ("/data/meta/instanceID", instanceId),
        })
        {
            Assert.Equal(value, Answer(restored, path));
        }
        // Only the start is compared: the location's latitude, longitude, altitude and accuracy in
        // that order.
        Assert.StartsWith("-33.86 151.21 5 12", Answer(restored, "/data/location"));
        // AnswerText gives the chosen item's label, "Blue", not its stored value "blue".
        Assert.Equal("Blue", restored.GetQuestionPrompt(Find(restored, "/data/colour")).AnswerText);
        // Identical XML after restoring shows the import neither lost nor regenerated anything,
        // the instanceID included.
        Assert.Equal(xml, restored.GetSubmissionXml(null));
    }

    [Fact]
    public void CalculationsInsideARepeatFollowEveryRowTheyRead()
    {
        FormController fc = LoadBody(
            """
            <rate>2</rate>
            <items jr:template=""><qty/><cost/><share/><before/></items>
            <total/>
            """,
            """
            <bind nodeset="/data/rate" type="decimal"/>
            <bind nodeset="/data/items/qty" type="int"/>
            <bind nodeset="/data/items/cost" type="decimal" calculate="../qty * /data/rate"/>
            <bind nodeset="/data/items/share" type="decimal" calculate="round(../cost div sum(/data/items/cost) * 100, 1)"/>
            <bind nodeset="/data/items/before" type="decimal" calculate="PRIOR('qty', 1)"/>
            <bind nodeset="/data/total" type="decimal" calculate="sum(/data/items/cost)"/>
            """,
            """
            <input ref="/data/rate"/>
            <group ref="/data/items"><repeat nodeset="/data/items">
              <input ref="/data/items/qty"/><input ref="/data/items/cost"/><input ref="/data/items/share"/>
            </repeat></group>
            <input ref="/data/total"/>
            """);
        // addRow increments rows at each prompt and returns rows <= 3. Three rows are added and
        // the fourth prompt is declined. While a row is being answered, rows equals its number, so
        // qty is saved as 1, 2 and 3.
        int rows = 0;
        Walk(fc, _ => ++rows <= 3, p =>
        {
            if (p.DataName == "qty")
            {
                fc.SaveAnswer(p.FormIndex, new IntegerData(rows));
            }
        });
        // Joins rows 1 to 3 with spaces. An empty answer comes back null and joins as an empty
        // string, which gives the leading space in " 1 2".
        string Column(string name) => string.Join(" ", Enumerable.Range(1, 3).Select(i => Answer(fc, $"/data/items[{i}]/{name}")));
        Assert.Equal("2 4 6", Column("cost"));
        // At rate 2 the costs are 2, 4 and 6, summing to 12. The shares are round(cost / 12 * 100,
        // 1): 16.7, 33.3 and 50. before reads the previous row's qty, and row 1 has none.
        Assert.Equal("16.7 33.3 50", Column("share"));
        Assert.Equal(" 1 2", Column("before"));
        Assert.Equal("12", Answer(fc, "/data/total"));

        // A change outside the repeat reaches every row; one in a row reaches the rows reading it.
        fc.SaveAnswer(Find(fc, "/data/rate"), new DecimalData(1));
        // Find's reference without an index is row 1, so row 1's qty becomes 6. At rate 1 the
        // costs are 6, 2 and 3, summing to 11. The shares are 54.5, 18.2 and 27.3 (6/11 is
        // 54.54…).
        fc.SaveAnswer(Find(fc, "/data/items/qty"), new IntegerData(6));
        Assert.Equal("6 2 3", Column("cost"));
        Assert.Equal("54.5 18.2 27.3", Column("share"));
        Assert.Equal(" 6 2", Column("before"));
        Assert.Equal("11", Answer(fc, "/data/total"));

        // Deleting the middle row renumbers the last and recomputes what read the repeat.
        fc.JumpToIndex(Find(fc, "/data/items[2]/qty"));
        // The row holding the controller's position is deleted. Afterwards the position stands on
        // the row that took its place.
        fc.DeleteRepeat();
        Assert.Equal("/data/items[2]", fc.FormIndex.GetReference().ToString());
        Assert.Equal("3", Answer(fc, "/data/items[2]/qty"));
        Assert.Equal("33.3", Answer(fc, "/data/items[2]/share"));
        // Former row 3 is now row 2: its qty is 3, its share is 3 / 9 * 100, rounded to 33.3, and
        // its before reads row 1's 6. The total is 6 + 3 = 9.
        Assert.Equal("6", Answer(fc, "/data/items[2]/before"));
        Assert.Equal("9", Answer(fc, "/data/total"));
    }

    [Fact]
    public void JrCountMakesTheRowsItsCalculatedFieldAsksFor()
    {
        // The designer types calculations as decimal, so the count arrives as a DecimalData.
        FormController fc = LoadBody(
            """
            <adults/><children/><people/>
            <person jr:template=""><pname/></person>
            """,
            """
            <bind nodeset="/data/adults" type="int"/>
            <bind nodeset="/data/children" type="int"/>
            <bind nodeset="/data/people" type="decimal" readonly="true()" calculate="/data/adults + /data/children"/>
            <bind nodeset="/data/person/pname" type="string" required="true()"/>
            """,
            """
            <input ref="/data/adults"/><input ref="/data/children"/>
            <repeat nodeset="/data/person" jr:count="/data/people"><input ref="/data/person/pname"/></repeat>
            """);
        // adults + children gives people = 3, which sets the repeat's row count. No "add another?"
        // prompt appears, so the throwing addRow would fail the test if one did.
        fc.SaveAnswer(Find(fc, "/data/adults"), new IntegerData(2));
        fc.SaveAnswer(Find(fc, "/data/children"), new IntegerData(1));
        var names = new List<string>();
        Walk(fc, _ => throw new InvalidOperationException("jr:count leaves no prompt to add rows"), p =>
        {
            names.Add(p.FormIndex.GetReference().ToString());
        });
        // people has no control in the body, so the walk never reaches it. The three pname rows
        // show the count created exactly three rows.
        Assert.Equal(new[] { "/data/adults", "/data/children", "/data/person/pname", "/data/person[2]/pname", "/data/person[3]/pname" }, names);
        Assert.Equal(AnswerValidationResult.RequiredButEmpty, fc.ValidateAnswer(Find(fc, "/data/person[3]/pname"), new StringData("")));
    }

    [Fact]
    public void NestedRepeatRowsKeepTheFormsOrderAndSurviveSaveAndRestore()
    {
        const string form = """
            <h:html xmlns="http://www.w3.org/2002/xforms" xmlns:h="http://www.w3.org/1999/xhtml" xmlns:jr="http://openrosa.org/javarosa">
              <h:head><h:title>T</h:title><model><instance><data id="t">
                <house jr:template=""><hname/><room jr:template=""><size/></room><area/></house>
              </data></instance>
              <bind nodeset="/data/house/room/size" type="int"/>
              <bind nodeset="/data/house/area" type="int" calculate="sum(../room/size)"/>
              </model></h:head>
              <h:body><repeat nodeset="/data/house"><input ref="/data/house/hname"/>
                <repeat nodeset="/data/house/room"><input ref="/data/house/room/size"/></repeat>
                <input ref="/data/house/area"/></repeat></h:body>
            </h:html>
            """;
        FormController fc = Load(form);
        // At a house prompt the room counter resets and houses increments, and rooms increments at
        // each room prompt. Two of each are accepted. Sizes are houses * 10 + rooms: 11 and 12 in
        // house 1, 21 and 22 in house 2.
        int houses = 0, rooms = 0;
        Walk(fc, index =>
        {
            if (index.GetReference().GetNameLast() == "house")
            {
                rooms = 0;
                return ++houses <= 2;
            }
            return ++rooms <= 2;
        }, p =>
        {
            if (p.DataName == "size")
            {
                fc.SaveAnswer(p.FormIndex, new IntegerData(houses * 10 + rooms));
            }
        });
        // Each area sums only its own house's rooms: 11 + 12 = 23 and 21 + 22 = 43.
        Assert.Equal("23", Answer(fc, "/data/house[1]/area"));
        Assert.Equal("43", Answer(fc, "/data/house[2]/area"));

        string xml = fc.GetSubmissionXml(null);
        var house = System.Xml.Linq.XElement.Parse(xml).Elements("house").Last();
        // The last house's children must come in the template's order: hname, then the room
        // elements together, then area.
        Assert.Equal(new[] { "hname", "room", "room", "room", "area" }, house.Elements().Select(e => e.Name.LocalName));
        FormController restored = Load(form, xml);
        Assert.Equal(xml, restored.GetSubmissionXml(null));

        // With no index after room, this is the first room of house 2 (size 21). Deleting it
        // leaves 22 there and leaves house 1 at 23.
        fc.JumpToIndex(Find(fc, "/data/house[2]/room/size"));
        fc.DeleteRepeat();
        Assert.Equal("22", Answer(fc, "/data/house[2]/area"));
        Assert.Equal("23", Answer(fc, "/data/house[1]/area"));
    }

    private const string PartsInstance = """
        <name>Ann</name><age>40</age><price>2.5</price><when>2024-02-29</when><fruits>apple|plum</fruits><empty/>
        <items jr:template=""><item_name/><qty>1</qty></items>
        <items><item_name>Bolt</item_name><qty>4</qty></items>
        <items><item_name>Nut</item_name><qty>1</qty></items>
        <items><item_name>Pin</item_name><qty>3</qty></items>
        """;

    private const string PartsBinds = """
        <bind nodeset="/data/age" type="int"/><bind nodeset="/data/price" type="decimal"/>
        <bind nodeset="/data/when" type="date"/><bind nodeset="/data/fruits" type="select"/>
        <bind nodeset="/data/items/qty" type="int"/>
        """;

    private const string PartsBody = """
        <input ref="/data/name"/><input ref="/data/age"/>
        <group ref="/data/items"><repeat nodeset="/data/items"><input ref="/data/items/item_name"/><input ref="/data/items/qty"/></repeat></group>
        """;

    /// <summary>
    /// Worked cases: `and` binds tighter than `or`, so the third is true or false. Comparisons
    /// against node sets are existential, so qty = 3 and qty != 3 both hold. items[qty &gt; 1] is
    /// Bolt and Pin, so [2] is Pin. 2 + 9 * 10 = 92. sum(4, 3) - 2 = 5. round(8 div 3, 2) = 2.67.
    /// An empty node compares as false with &gt;=. A missing path compares as false with =.
    /// </summary>
    [Theory]
    [InlineData("1 + 2 * 3 - -1", "8")]
    [InlineData("10 div 4 + 7 mod 3 - 8 div 2 div 2", "1.5")]
    [InlineData("1 = 1 or 1 = 2 and 1 = 2", "true")]
    [InlineData("/data/age > '9' and /data/price = '2.5'", "true")]
    [InlineData("/data/empty >= 18 or /data/nosuch = 1", "false")]
    [InlineData("/data/items/qty = 3 and /data/items/qty != 3", "true")]
    [InlineData("/data/items[2]/item_name", "Nut")]
    [InlineData("/data/items[qty > 1][2]/item_name", "Pin")]
    [InlineData("/data/items[item_name = 'Nut']/qty + /data/items[position() = 1]/qty", "5")]
    [InlineData("count(/data/items[qty > 2]) + count(/data/*) * 10", "92")]
    [InlineData("sum(/data/items[qty > 1]/qty) - count(/data/age | /data/price)", "5")]
    [InlineData("/data/items[2]/../name", "Ann")]
    [InlineData("concat(/data/name, '-', /data/age * /data/price)", "Ann-100")]
    [InlineData("if(selected(/data/fruits, 'plum'), count-selected(/data/fruits), 0)", "2")]
    [InlineData("round(sum(/data/items/qty) div count(/data/items), 2)", "2.67")]
    [InlineData("coalesce(/data/empty, string-length(/data/name))", "3")]
    [InlineData("format-date(dateadd(/data/when, 1, 'dd'), 'yyyy-MM-dd')", "2024-03-01")]
    [InlineData("JOIN(', ', /data/items/item_name)", "Bolt, Nut, Pin")]
    [InlineData("SUBSTITUTE(/data/name, /data/empty, 'x')", "Ann")]
    public void XPathEvaluatesPathsOperatorsAndFunctionsAgainstTheInstance(string expression, string expected)
    {
        FormController fc = LoadBody(PartsInstance, PartsBinds, PartsBody);
        // Each expression is evaluated from the instance root, and the result is compared as text.
        Assert.Equal(expected, fc.FormDef.EvalExpression(expression, fc.Instance.GetRoot().GetRef()));
    }

    [Fact]
    public void FormulasWithDataNamesAreEvaluatedForTheQuestionsRow()
    {
        FormController fc = LoadBody(PartsInstance, PartsBinds, PartsBody);
        // The prompt is row 3 (Pin, qty 3), so {{qty}} resolves in that row. It gives 3 * 2 = 6,
        // POSITION(..) gives 3, and PRIOR('qty', 1) gives row 2's qty, 1. An offset of 0 gives the
        // empty string.
        FormEntryPrompt qty = fc.GetQuestionPrompt(Find(fc, "/data/items[3]/qty"));
        Assert.Equal("6", qty.EvalFormula("{{qty}} * 2"));
        Assert.Equal("adult", qty.EvalFormula("IF({{age}} >= 18, 'adult', 'child')"));
        Assert.Equal("3 of 3", qty.EvalFormula("CONCAT(POSITION(..), ' of ', COUNT(/data/items))"));
        Assert.Equal("1", qty.EvalFormula("PRIOR('qty', 1)"));
        Assert.Equal("", qty.EvalFormula("PRIOR('qty', 0)"));
        // EvalText replaces {{name}} references with values and evaluates each {( … )} part as a
        // formula, leaving the rest of the text as it is.
        Assert.Equal("Pin for Ann: adult", qty.EvalText("{{item_name}} for {{name}}: {(IF({{age}} >= 18, 'adult', 'child'))}"));
    }

    [Fact]
    public void AQuestionIsInAFieldListByItsOwnGroupWhereverTheFormStands()
    {
        FormController fc = LoadBody(
            "<first/><page><inside/></page>",
            "",
            """<input ref="/data/first"/><group ref="/data/page" appearance="field-list"><input ref="/data/page/inside"/></group>""");
        // The controller stands on first, outside the group. The index-taking check below answers
        // for the given position, while the property answers for the controller's own position.
        StepTo(fc, "first");
        Assert.True(fc.GetIndexIsInFieldList(Find(fc, "/data/page/inside")));
        Assert.False(fc.IndexIsInFieldList);
    }

    [Fact]
    public void ACalculatedNumberIsStoredAsTheChoiceOfASingleSelect()
    {
        FormController fc = LoadBody(
            "<n/><level/>",
            """
            <bind nodeset="/data/n" type="int"/>
            <bind nodeset="/data/level" type="select1" calculate="/data/n + 1"/>
            """,
            """
            <input ref="/data/n"/>
            <select1 ref="/data/level"><item><value>2</value></item><item><value>3</value></item></select1>
            """);
        // n = 2 makes level calculate to 3, which is stored as the select1's value "3".
        fc.SaveAnswer(Find(fc, "/data/n"), new IntegerData(2));
        Assert.Equal("3", Answer(fc, "/data/level"));
    }

    [Fact]
    public void ADateTimeWhoseZoneShiftCrossesMidnightMovesTheDayToo()
    {
        // The expected values are the UTC times. 23:30 at -02:00 is 01:30 on the next day, and
        // 01:00 at +03:00 is 22:00 on the day before.
        Assert.Equal(new DateTime(2024, 3, 2, 1, 30, 0), DateHelper.ParseDateTime("2024-03-01T23:30:00-02:00"));
        Assert.Equal(new DateTime(2024, 2, 29, 22, 0, 0), DateHelper.ParseDateTime("2024-03-01T01:00:00+03:00"));
    }

    [Fact]
    public void AWholeNumberPastTheIntegerRangeLoadsAsNoAnswer()
    {
        // Twenty digits are beyond the range of int. The load still succeeds, and the node reads
        // as empty.
        FormController fc = LoadBody("<n>99999999999999999999</n>", """<bind nodeset="/data/n" type="int"/>""", """<input ref="/data/n"/>""");
        Assert.Null(Answer(fc, "/data/n"));
    }

    [Fact]
    public void RelevanceRequiredAndReadonlyFollowTheirExpressionsAndReachTheWidgets()
    {
        FormController fc = LoadBody(
            """<age/><pets>no</pets><note/><mand/><grp><pet_name/></grp>""",
            """
            <bind nodeset="/data/age" type="int"/>
            <bind nodeset="/data/pets" type="select1"/>
            <bind nodeset="/data/note" type="string" relevant="/data/age &gt;= 18"/>
            <bind nodeset="/data/mand" type="string" required="/data/age &gt; 50" readonly="/data/age = 7"/>
            <bind nodeset="/data/grp" relevant="/data/pets = 'yes'"/>
            <bind nodeset="/data/grp/pet_name" type="string" required="true()"/>
            """,
            """
            <input ref="/data/age"/>
            <select1 ref="/data/pets"><item><value>yes</value></item><item><value>no</value></item></select1>
            <input ref="/data/note"/><input ref="/data/mand"/>
            <group ref="/data/grp"><input ref="/data/grp/pet_name"/></group>
            """);
        FormIndex age = Find(fc, "/data/age"), pets = Find(fc, "/data/pets");
        FormIndex note = Find(fc, "/data/note"), mand = Find(fc, "/data/mand"), petName = Find(fc, "/data/grp/pet_name");
        var noteWidget = new Widget();
        var mandWidget = new Widget();
        var petWidget = new Widget();
        // Widgets hear only changes made after they are registered, so they are registered before
        // any answer is saved.
        fc.GetQuestionPrompt(note).Register(noteWidget);
        fc.GetQuestionPrompt(mand).Register(mandWidget);
        fc.GetQuestionPrompt(petName).Register(petWidget);
        // pets starts as "no", so the group's relevant condition is false, and so is pet_name's
        // relevance.
        Assert.False(fc.IsIndexRelevant(petName));

        fc.SaveAnswer(age, new IntegerData(60));
        fc.SaveAnswer(pets, new SelectOneData(new Selection("yes")));
        Assert.True(fc.IsIndexRelevant(note));
        Assert.True(fc.GetQuestionPrompt(mand).IsRequired);
        Assert.True(fc.IsIndexRelevant(petName));
        // Age 60 and pets "yes" make note relevant (60 >= 18), make mand required (60 > 50) and
        // make the group, and so pet_name, relevant. Each widget hears only the one flag for its
        // own change.
        Assert.Equal(new[] { FormElementStateChange.Relevant }, noteWidget.Heard);
        Assert.Equal(new[] { FormElementStateChange.Required }, mandWidget.Heard);
        Assert.Equal(new[] { FormElementStateChange.Relevant }, petWidget.Heard);

        fc.SaveAnswer(age, new IntegerData(7));
        Assert.False(fc.IsIndexRelevant(note));
        Assert.False(fc.GetQuestionPrompt(mand).IsRequired);
        Assert.True(fc.GetQuestionPrompt(mand).IsReadOnly);
        // Age 7 drops mand's required state, which is a second Required, and makes it read-only
        // (age = 7), which arrives as Enabled.
        Assert.Equal(new[] { FormElementStateChange.Required, FormElementStateChange.Required, FormElementStateChange.Enabled }, mandWidget.Heard);
    }
}
