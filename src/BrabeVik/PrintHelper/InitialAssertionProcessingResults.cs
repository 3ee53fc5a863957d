using System;

namespace BrabeVik.PrintHelper
{
    /// <summary>
    /// Carries the assertion text and UI defaults produced before the user is asked how to react.
    /// </summary>
    public class InitialAssertionProcessingResults
    {
        #region Data

        string m_sAssertionTitle;            // Title on simple form assertion and overrides report message
        string m_sFullAssertionMessage;      // Full message that displayed on right hand panel of the final process assertion dialog, or logged for overrides
        AssertionActionEnumWRT m_eDefaultAction;      // Default user accessible choice, per the assert method called, used for various parts of the UI form
        bool m_fAssertionActionRequestAllowed;    // Whether this assertion should allow any of the user accessible actions

        #endregion

        /// <summary>
        /// Starts with empty strings rather than null, and the default action lets the run go on.
        /// User actions are allowed until a caller turns them off.
        /// </summary>
        public InitialAssertionProcessingResults()
        {
            m_sAssertionTitle = "";
            m_sFullAssertionMessage = "";
            m_sToastMessage = "";
            m_eDefaultAction = AssertionActionEnumWRT.IGNORE_AND_CONTINUE;
            m_fAssertionActionRequestAllowed = true;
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

        /// <summary>
        /// Also set to "" in the constructor, so both initialisers give the same starting value.
        /// </summary>
        String m_sToastMessage = "";

        /// <summary>
        /// Short form of the assertion meant for a notification. It is separate from the full
        /// message.
        /// </summary>
        public string ToastMessage
        {
            get { return m_sToastMessage; }
            set { m_sToastMessage = value; }
        }

        public AssertionActionEnumWRT DefaultAction
        {
            get
            {
                return m_eDefaultAction;
            }

            set
            {
                m_eDefaultAction = value;
            }
        }

        /// <summary>
        /// When false, none of the user accessible actions should be offered for this assertion.
        /// </summary>
        public bool IsAssertionActionRequestAllowed
        {
            get
            {
                return m_fAssertionActionRequestAllowed;
            }

            set
            {
                m_fAssertionActionRequestAllowed = value;
            }
        }

        #endregion


    }   // class


    /// <summary>
    /// Holds the standard default action and an optional forced final action for an assertion.
    /// </summary>
    public class DefaultsAndOverridesForAssertionAction
    {
        #region Data

        AssertionActionEnumWRT m_eDefaultAction;         // The standard default action.

        bool m_fFinalActionOverridden;
        AssertionActionEnumWRT m_eFinalActionOverride;  // What final action should be taken, if a mechanism for overriding it exists, changes for certain situations, like production and unit test safety catches.

        bool m_fAssertionDisplayAllowedAtAll = true;
        #endregion

        /// <summary>
        /// With nothing overridden, display is allowed and both actions continue past the
        /// assertion.
        /// </summary>
        public DefaultsAndOverridesForAssertionAction()
        {
            m_eDefaultAction = AssertionActionEnumWRT.IGNORE_AND_CONTINUE;
            m_fFinalActionOverridden = false;
            m_eFinalActionOverride = AssertionActionEnumWRT.IGNORE_AND_CONTINUE;
            m_fAssertionDisplayAllowedAtAll = true;
        }

        #region Access

        public AssertionActionEnumWRT DefaultAction
        {
            get
            {
                return m_eDefaultAction;
            }

            set
            {
                m_eDefaultAction = value;
            }
        }

        /// <summary>
        /// FinalActionOverride only matters while this is true; the override value keeps its own
        /// setting either way.
        /// </summary>
        public bool IsFinalActionOverridden
        {
            get
            {
                return m_fFinalActionOverridden;
            }

            set
            {
                m_fFinalActionOverridden = value;
            }
        }

        public AssertionActionEnumWRT FinalActionOverride
        {
            get
            {
                return m_eFinalActionOverride;
            }

            set
            {
                m_eFinalActionOverride = value;
            }
        }

        /// <summary>
        /// When false, the assertion should not be shown at all, whatever the actions say.
        /// </summary>
        public bool IsAssertionDisplayAllowedAtAll
        {
            get
            {
                return m_fAssertionDisplayAllowedAtAll;
            }

            set
            {
                m_fAssertionDisplayAllowedAtAll = value;
            }
        }

        #endregion
    }
}
