/*
 * Handles a user interface request to commit or revert the changes of an edit context. It checks
 * the request type, warns the user when a modified variable matches a loop-warning variable, then
 * commits asynchronously through the FDI service. The manual operation is completed with a single
 * response or with an exception. The list of modified variables is state shared across the partial
 * class, and it is cleared after every completed commit or revert, whether it succeeds or fails.
 * User messages go through NotifyUser, which logs a message box that fails to show instead of
 * throwing.
 */
using Fdt.Dtm;
using Fdt.Dtm.CommonComponent.Infrastructure.DtmOperations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using uFdiDtm2.Messages;

namespace MelnoTor.Bo
{
    internal partial class UserMessageConnector
    {
        #region CommitEditContext Service Handler

        /// <summary>
        /// Every path completes the operation once: with an exception for a wrong message type, a
        /// null result or a failure, and otherwise with one response that carries the request's
        /// invoke id.
        /// </summary>
        private void CommitEditContext(ManualDtmOperation<IEnumerable<DtmResponseMessage>> operation, DtmRequestMessage message, DtmOperationCancellationToken cancellationToken)
        {
            // The as-cast yields null for any other request type, and the next check turns that
            // into a failed operation.
            var requestMessage = (message as CommitEditContextRequestMessage);

            if (requestMessage == null)
            {
                _DtmComponent.Logger.LogError(this, "UserInterfaceConnector::CommitEditContext:Failed to process the request message, requested message is not a CommitEditContextRequestMessage");
                // The service is never called on this path, so the modified variables are kept for
                // a later commit.
                operation.SetException(new ArgumentNullException(message.ToString()));
                return;
            }

            //LoopAlarm Variable Handling
            if (requestMessage.ApplyChanges && !_IsActionEditContext
                && _ModifiedVariables.Any(item => _LoopWarningVariables.Any(loopVariable => loopVariable.NodePath == item.Node.NodePath)))
            {
                // The warning is shown before the commit starts, and only when changes are applied
                // outside an action's edit context and some modified variable has a loop-warning
                // node path. A revert never warns. The warning does not stop the commit.
                NotifyUser(_Resources.GetString("Res_LoopWarningMessage"));
            }

            // The method returns at once. The operation stays pending until this callback sets its
            // result or its exception.
            _FdiService.BeginCommitEditContext(requestMessage.InstanceId, requestMessage.EditContextReference, requestMessage.ApplyChanges,
                                                            (asyncResult) =>
                                                            {
                                                                var responseMessages = new List<DtmResponseMessage>();

                                                                try
                                                                {
                                                                    // A commit that failed in the service surfaces here
                                                                    // as an exception, which the catch below passes on
                                                                    // to the operation.
                                                                    var commitResult = _FdiService.EndCommitEditContext(asyncResult);

                                                                    if (commitResult == null)
                                                                    {
                                                                        _DtmComponent.Logger.LogError(this, "UserInterfaceConnector::CommitEditContext Result return as  null");
                                                                        // Returning here still runs the finally block, so
                                                                        // the modified variables are cleared even when there
                                                                        // is no result.
                                                                        operation.SetException(new ArgumentNullException(nameof(commitResult)));
                                                                        return;
                                                                    }

                                                                    // Failed parameters don't fail the operation. The
                                                                    // user is told about them, and the result, failed
                                                                    // list included, is still returned as a normal
                                                                    // response.
                                                                    if (commitResult.FailedParameters != null && commitResult.FailedParameters.Any())
                                                                    {
                                                                        NotifyUser(ToFailedParameterString(commitResult.FailedParameters));
                                                                    }

                                                                    responseMessages.Add(new CommitEditContextResponseMessage(requestMessage.InvokeId, commitResult));
                                                                    operation.SetResult(responseMessages);
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    // Any exception, from the service or from building
                                                                    // the response, is logged and becomes the
                                                                    // operation's exception.
                                                                    _DtmComponent?.Logger.LogError(this, ex, "UserInterfaceConnector::CommitEditContext:Exception occured");
                                                                    operation.SetException(ex);
                                                                }
                                                                finally
                                                                {
                                                                    // This runs on every path, so the loop-warning check
                                                                    // of the next commit sees only variables modified
                                                                    // after this one.
                                                                    _ModifiedVariables.Clear();
                                                                }
                                                            }, null);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Shows a message to the user; a message that can't be shown is logged.
        /// </summary>
        /// <param name="message">The message.</param>
        private void NotifyUser(string message)
        {
            // Catching here keeps a message box that fails to show from breaking the commit
            // handler or its callback.
            try
            {
                ShowMessageBox(message);
            }
            catch (Exception ex)
            {
                _DtmComponent.Logger.LogError(this, ex, "UserInterfaceConnector::NotifyUser:Failed to show the message");
            }
        }

        /// <summary>
        /// Shows a message in the frame's message box (WPF, so kept apart from the handlers).
        /// </summary>
        /// <param name="message">The message.</param>
        private void ShowMessageBox(string message)
        {
            // Every message uses the DTM's name as the caption, a single OK button and the warning
            // icon.
            _DtmComponent.FrameApplication.FrameUi.ShowMessageBox(message, _DtmComponent.RuntimeInformation.DtmIdentity.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        #endregion
    }
}
