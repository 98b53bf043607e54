/*
 * Holds one modeless TableEditorForm in a static field and recreates it when it is missing or
 * disposed. The BGBJ command and ReceiveData both show that form, and GetData reads the table back
 * from it.
 */
using System.Data;
using System.Windows.Forms;
using CadQuantityTakeoffToolbox.Features.Sdk;

namespace CadQuantityTakeoffToolbox.Features.General
{
  /// <summary>
  /// ===================================================
  /// 档案名称： TableEditorCommand.cs
  /// 功能描述： 表格检查编辑器工作流控制，管理非模态窗口生命周期与表格数据的接收和读取。
  /// 编码日期： 2026-06-09
  /// ===================================================
  /// </summary>
  internal static class TableEditorCommand
  {
    /// <summary>
    /// This field is shared by all three methods and stays null until Run or ReceiveData first
    /// creates the form.
    /// </summary>
    internal static TableEditorForm? editorForm;

    /// <summary>
    /// 插件命令入口：不阻塞 AutoCAD，启动或唤起检查编辑器窗口。
    /// </summary>
    [CadCommand("BGBJ")]
    public static void Run()
    {
      if (editorForm == null || editorForm.IsDisposed)
      {
        editorForm = new TableEditorForm();
      }
      editorForm.Show();
      editorForm.Focus();
    }

    /// <summary>
    /// 供外部调用的接口，将数据加载到检查编辑器并显示窗口。
    /// </summary>
    public static void ReceiveData(DataTable data)
    {
      if (editorForm == null || editorForm.IsDisposed)
      {
        editorForm = new TableEditorForm();
      }
      
      editorForm.LoadData(data);
      editorForm.Show();
    }

    /// <summary>
    /// 返回检查编辑器当前的表格数据，窗口不存在时返回 null。
    /// </summary>
    public static DataTable? GetData()
    {
      // Returns null only when no form has been created yet.
      return editorForm?.GetData();
    }
  }
}
