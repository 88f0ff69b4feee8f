using System;
using System.Collections.Generic;
using System.Linq;
using NRosa.Core.Services.Locale;
using System.Diagnostics;
using Synotec.Common;
using Synotec.Common.Utils;

namespace NRosa.Core.Model
{
    /// <summary>
    /// A question is a leaf element. It holds either a static choice list or a data source whose
    /// rows are filtered by the rules in the "filters" attribute.
    /// </summary>
    public class QuestionDef : FormElementBase, Localizable
    {
        private List<SelectChoice> _choices;

        /// <summary>
        /// The default has ID -1 and control type 1.
        /// </summary>
        public QuestionDef() : this(-1, 1) { }
        public QuestionDef(int id, int controlType)
        {
            this.ID = id;
            this.ControlType = controlType;
        }

        public virtual int ControlType { get; set; }

        /// <summary>
        /// The hint: its itext id, or its plain text when not translated.
        /// </summary>
        public string HelpTextID { get; set; }
        public string HelpInnerText { get; set; }

        public virtual string AlwaysShowValueAttr
        {
            get
            {
                return Attributes.ContainsKey("alwaysshowvalue") ? Attributes["alwaysshowvalue"] : null;
            }
        }

        public int ValueColumn
        {
            get
            {
                return GetAttributeValueInt("valueColumn", 0);
            }
        }

        public int DisplayColumn
        {
            get
            {
                return GetAttributeValueInt("displayColumn", 1);
            }
        }

        public bool UseDSDisplayCol
        {
            get
            {
                // True only when reading "displayColumn" yields the -1 fallback. In that case
                // DisplayColumn itself reports its own default of 1.
                return GetAttributeValueInt("displayColumn", -1) == -1;
            }
        }

        public virtual void AddSelectChoice(SelectChoice choice)
        {
            if(_choices == null) { _choices = new List<SelectChoice>(); }
            // Index is the list position at the time of adding. It is set before Add, so the first
            // choice gets 0.
            choice.Index = _choices.Count;
            _choices.Add(choice);
        }

        public virtual void RemoveSelectChoice(SelectChoice choice)
        {
            if (_choices == null) { choice.Index = 0;  return; }
            if (_choices.Contains(choice))
            {
                _choices.Remove(choice);
            }
        }

        public virtual void RemoveAllSelectChoices()
        {
            if (_choices != null)
            {
                _choices.Clear();
            }
        }

        public virtual List<SelectChoice> Choices
        {
            get
            {
                return _choices;
            }
            set
            {
                this._choices = value;
            }
        }

        /// <summary>
        /// There is no null guard here, unlike GetNumChoices. Callers should bound i by
        /// GetNumChoices().
        /// </summary>
        public virtual SelectChoice GetChoice(int i)
        {
            return _choices[i];
        }

        public virtual int GetNumChoices()
        {
            if (_choices == null) { return 0; }
            return _choices.Count;
        }

        public virtual SelectChoice GetChoiceForValue(string value)
        {
            for (int i = 0; i < GetNumChoices(); ++i)
            {
                if (GetChoice(i).Value().Equals(value))
                {
                    return GetChoice(i);
                }
            }
            // With a data source, "0" that matches no choice yields a synthetic blank row. The
            // value goes in the first column and every other column is empty. Its Index equals
            // DataSource.Choices.Count, which places it after the real rows. This needs at least
            // one header config, or choiceData[0] throws.
            if(value == "0" && DataSource != null)
            {
                //generate an "empty" choice for blank (no match)
                List<string> choiceData = new List<string>();
                foreach(HeaderConfig cfg in DataSource.GetHeaderConfigs())
                {
                    choiceData.Add(string.Empty);
                }
                choiceData[0] = value;
                return new SelectChoice() { Data = choiceData, Index = DataSource.Choices.Count };
            }
            return null;
        }

        public string GetDisplayTextForChoice(SelectChoice choice, FormDef form, RowDisplayPosition at = RowDisplayPosition.Title)
        {
            // A data source decides the text for every position. Without one, only Title has text
            // and other positions give null.
            if (DataSource != null) { return DataSource.GetTextForDisplayAt(choice, at); }
            if (at == RowDisplayPosition.Title)
            {
                return choice.GetRawDisplayText(form);
            }
            return null;
        }

        public virtual IDataSource DataSource { get; set; }

        private List<RowFormula> _filters;
        public List<RowFormula> DataSourceFilters
        {
            get
            {
                // The parsed filters are cached on first read. DataSource must be set before that,
                // because unescaping and header types are applied only when a data source exists
                // at that moment.
                if(_filters == null)
                {
                    //format here MUST match that sent by the JS editor
                    _filters = this.FromJsonAttribute<List<RowFormula>>("filters", null, Synotec.Common.Utils.StringEscapeType.SingleQuote);
                    if (_filters != null)
                    {
                        //need to de-escape now so that ${} names found correctly and so
                        //that filters are correctly formatted as necessary below
                        if(DataSource != null)
                        {
                            var headerConfigs = DataSource.GetHeaderConfigs();
                            foreach (RowFormula f in _filters)
                            {
                                if (!string.IsNullOrEmpty(f.Formula))
                                {
                                    //need to first unescape single quotes then do double quotes (as found in submitted XForms)
                                    f.Formula = f.Formula.Unescape(Synotec.Common.Utils.StringEscapeType.SingleQuote).Unescape(Synotec.Common.Utils.StringEscapeType.DoubleQuote);
                                }
                                else if(headerConfigs.Count > f.Header)
                                {
                                    f.HeaderType = headerConfigs[f.Header].DataType;
                                }
                            }
                        }
                    }
                    else
                    {
                        // A missing attribute caches an empty list. Callers never see null, and
                        // parsing is not retried.
                        _filters = new List<RowFormula>();
                    }
                }
                return _filters;
            }
        }

        private ItemsetBinding dynamicChoices;

        /**
	    * If this question's selections are populated via entityset, return the 
	    * binding that will be used to generate them.
	    * 
	    * @return A reference to the itemset binding that populates the dynamic
	    * selects for this question.
	    */
        public virtual ItemsetBinding GetDynamicChoices()
        {
            return dynamicChoices;
        }

        /**
         * Sets the binding that will be used to evaluate the dynamic selections
         * for this question.
         * 
         * @param ib
         */
        public virtual void SetDynamicChoices(ItemsetBinding ib)
        {
            // A null binding just clears the dynamic choices.
            if (ib != null)
            {
                ib.SetDestRef(this);
            }
            dynamicChoices = ib;
        }

        /**
         * The COPY/SAVE-TO construct in JavaRosa allows the user to copy data from
         * the repeated instance into the main repeated instance
         * @return Returns true if this question has an associated copy tag (and therefore
         * is a complex question)
         */
        public virtual bool IsComplex()
        {
            return dynamicChoices != null && dynamicChoices.copyMode;
        }

        public override void LocaleChanged(String locale, Localizer localizer)
        {
            if (_choices != null)
            {
                for (int i = 0; i < _choices.Count; ++i)
                {
                    // Static choices get a null locale, while the dynamic binding gets the actual
                    // one. Observers are alerted only after both are updated.
                    _choices[i].LocaleChanged(null, localizer);
                }
            }
            if (dynamicChoices != null)
            {
                dynamicChoices.LocaleChanged(locale, localizer);
            }
            AlertStateObservers(FormElementStateChange.Locale);
        }

        public override void AddChild(FormElementBase fe)
        {
            // Questions have no children, so adding one always throws.
            throw new InvalidOperationException();
        }

        public override FormElementBase GetChild(int i)
        {
            // This always returns null. The assert runs only in debug builds.
            System.Diagnostics.Debug.Assert(i >= 0 && i < GetNumChildren());
            return null;
        }

        public override int GetDeepChildCount()
        {
            // Counts the question itself as one element.
            return 1;
        }
    }
}
