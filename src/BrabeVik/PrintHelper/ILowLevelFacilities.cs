/*
 * Declares lower-level logging and assertion operations that take the caller's location as
 * ordinary parameters, without caller-information attributes, so every caller must pass line,
 * member and file itself. Handling of a failed assertion is split into steps. An initial
 * processing call returns InitialAssertionProcessingResults, and that object is handed to the
 * report step, which returns FinalAssertionResults. Indentation calls and a message-box helper
 * complete the set.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Security.Principal;

namespace BrabeVik.PrintHelper
{
    public interface ILowLevelFacilities
    {
        // Logging
        // -------

        void LogErr_ILLF(string sToLog, int iSourceLineNumber, string sMemberName, string sSourceFilePath);
        void LogFlow1_ILLF(string sToLog, int iSourceLineNumber, string sMemberName, string sSourceFilePath);
        void LogFlow2_ILLF(string sToLog, int iSourceLineNumber, string sMemberName, string sSourceFilePath);
        void LogFlow3_ILLF(string sToLog, int iSourceLineNumber, string sMemberName, string sSourceFilePath);
        /// <summary>
        /// Plain log levels here run to five, one more than ILoggingAndAssertions exposes. None of
        /// these parameters has a default, so a forwarding call must supply all four values.
        /// </summary>
        void Log1_ILLF(string sToLog, int iSourceLineNumber, string sMemberName, string sSourceFilePath);
        void Log2_ILLF(string sToLog, int iSourceLineNumber, string sMemberName, string sSourceFilePath);
        void Log3_ILLF(string sToLog, int iSourceLineNumber, string sMemberName, string sSourceFilePath);
        void Log4_ILLF(string sToLog, int iSourceLineNumber, string sMemberName, string sSourceFilePath);
        void Log5_ILLF(string sToLog, int iSourceLineNumber, string sMemberName, string sSourceFilePath);
        /// <summary>
        /// Takes no level, so each call changes indentation state held by the implementation.
        /// </summary>
        void LogIncreaseIndent_ILLF();
        void LogDecreaseIndent_ILLF();


        // ASSERTIONS

        bool IsAssertionFacilityEnabled_ILLF();

        /// <summary>
        /// Receives the condition as text rather than as a bool. Its returned object is the input
        /// the report step requires, so this call must come first.
        /// </summary>
        InitialAssertionProcessingResults InitialProcessingForFailedAssertion_ILLF
        (
            String sManagedCodeCondition,
            AssertionTypeEnumWRT eAssertionType,
            String sMessage,
            int iSourceLineNumber,
            String sMemberName,
            String sSourceFilePath
        );

        /// <summary>
        /// The C++ flag is passed apart from the initial results, so the same results object can be
        /// reported under either setting.
        /// </summary>
        FinalAssertionResults ReportAndRequestActionForFailedAssertion_ILLF
        (
            InitialAssertionProcessingResults initialAssertionProcessingResults,
            bool fAssertionFiredFromCpp
        );

        /// <summary>
        /// Needs no initial results, so it can be called apart from the two-step report. It
        /// combines a suggested action with four capability flags.
        /// </summary>
        DefaultsAndOverridesForAssertionAction GetDefaultsAndOverridesForAssertionAction_ILLF
        (
            AssertionActionEnumWRT eSuggestedDefaultAction,
            bool fIsAssertionActionRequestAllowed,
            bool fUserInputIsPossible,
            bool fMessageDialogPossible,
            bool fAssertionFiredFromCpp
        );

        /// <summary>
        /// Overloads come in pairs, with and without sMessage; the shorter form passes only the
        /// condition and location.
        /// </summary>
        void Assert_ILLF(bool managedCodeCondition, String sMessage, int iSourceLineNumber, String sMemberName, String sSourceFilePath);

        void Assert_ILLF(bool managedCodeCondition, int iSourceLineNumber, String sMemberName, String sSourceFilePath);
        
        /// <summary>
        /// Returns a bool where Assert_ILLF returns nothing, letting the caller act on the outcome.
        /// </summary>
        bool Verify_ILLF(bool managedCodeCondition, String sMessage, int iSourceLineNumber, String sMemberName, String sSourceFilePath);
        
        bool Verify_ILLF(bool managedCodeCondition, int iSourceLineNumber, String sMemberName, String sSourceFilePath);

        void Unreachable_ILLF(String sMessage, int iSourceLineNumber, String sMemberName, String sSourceFilePath);
        
        void Unreachable_ILLF(int iSourceLineNumber, String sMemberName, String sSourceFilePath);

        void NotYetImplemented_ILLF(String sMessage, int iSourceLineNumber, String sMemberName, String sSourceFilePath);
        
        void NotYetImplemented_ILLF(int iSourceLineNumber, String sMemberName, String sSourceFilePath);

        /// <summary>
        /// Like the Assert overloads, this takes a condition, unlike the unconditional
        /// NotYetImplemented_ILLF pair above.
        /// </summary>
        void NotYetImplementedCondition_ILLF(bool managedCodeCondition, String sMessage, int iSourceLineNumber, String sMemberName, String sSourceFilePath);
        
        void NotYetImplementedCondition_ILLF(bool managedCodeCondition, int iSourceLineNumber, String sMemberName, String sSourceFilePath);

        /// <summary>
        /// Both context builders take the same three location values and return a string.
        /// </summary>
        String GetContextInformationWithNoStackForDebugging_ILLF(int iSourceLineNumber, String sMemberName, String sSourceFilePath);

        String GetFullContextDescriptionForDebugging_ILLF(int iSourceLineNumber, String sMemberName, String sSourceFilePath);


        void MessageBoxForDebuggingOnly_ILLF(string sMessage, string sCaption);
    }
}
