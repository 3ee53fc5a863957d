using System;

namespace BrabeVik.PrintHelper
{
    /// <summary>
    /// Carries the outcome of reporting an assertion: what to do next and the text that was shown.
    /// </summary>
    public class FinalAssertionResults
    {

        #region Data

        AssertionActionEnumWRT m_eFinalAction;             // The results of the assert reporting process, or how to locally react.
        string m_sAssertionTitle;                           // Title on simple form assertion report 
        string m_sFullAssertionMessage;                     // Full message that displayed on right hand panel of the final process assertion dialog

        #endregion

        /// <summary>
        /// Strings start empty rather than null. Unless changed, the outcome is to carry on.
        /// </summary>
        public FinalAssertionResults()
        {
            m_sAssertionTitle = "";
            m_sFullAssertionMessage = "";
            m_sToastMessage = "";
            m_eFinalAction = AssertionActionEnumWRT.IGNORE_AND_CONTINUE;
        }

        #region Access

        public String AssertionTitle
        {
            get
            {
                return m_sAssertionTitle;
            }

            set
            {
                m_sAssertionTitle = value;
            }
        }

        public String FullAssertionMessage
        {
            get
            {
                return m_sFullAssertionMessage;
            }

            set
            {
                m_sFullAssertionMessage = value;
            }
        }

        String m_sToastMessage = "";

        public string ToastMessage
        {
            get { return m_sToastMessage; }
            set { m_sToastMessage = value; }
        }

        /// <summary>
        /// The action the caller should take locally once reporting is done.
        /// </summary>
        public AssertionActionEnumWRT FinalAction
        {
            get
            {
                return m_eFinalAction;
            }

            set
            {
                m_eFinalAction = value;
            }
        }

        #endregion

    }   // class
}
