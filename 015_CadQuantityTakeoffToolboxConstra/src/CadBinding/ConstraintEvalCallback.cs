/*
 * Gives AssocNetwork.Evaluate a callback that ignores every evaluation notification, including
 * error status reports, and never asks to cancel; ConstraintTranslator.Translate passes a fresh
 * instance when it evaluates the network.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace CadQuantityTakeoffToolbox.ConstraintEngine.CadBinding;

/// <summary>
/// 约束求解回调：无操作 evaluation callback。
/// </summary>
public class ConstraintEvalCallback : AssocEvaluationCallback
{
    public override void BeginActionEvaluation(AssocAction action)
    {
    }

    public override void EndActionEvaluation(AssocAction action)
    {
    }

    public override void SetActionEvaluationErrorStatus(
        AssocAction pAction,
        ErrorStatus errorStatus,
        ObjectId objectId,
        DBObject pObject,
        IntPtr pErrorInfo)
    {
    }

    public override void BeginActionEvaluationUsingObject(
        AssocAction pAction,
        ObjectId objectId,
        bool objectIsGoingToBeUsed,
        bool objectIsGoingToBeModified,
        DBObject pSubstituteObject)
    {
    }

    public override void EndActionEvaluationUsingObject(
        AssocAction pAction,
        ObjectId objectId,
        DBObject pObject)
    {
    }

    /// <summary>
    /// Returning false lets evaluation run to completion.
    /// </summary>
    public override bool CancelActionEvaluation()
    {
        return false;
    }
}
