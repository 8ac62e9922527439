/*
 * Holds a download-task record that can copy itself, an error reporter and a task grid with its
 * own accessibility tree. The error reporter turns internal messages into text for the user and
 * writes a failure report to a JSON file on a thread-pool thread. While a report is waiting, a
 * newer one replaces it. The grid adds one to a layout counter on every scroll, resize, column or
 * row-height change. Its accessible object uses that counter to know when to work out again which
 * rows are on screen. It exposes the header row, only the displayed rows and the visible scroll
 * bars, and it caches the row and cell objects it creates so that navigation and focus return the
 * same instances.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Feedback;
using PointF=System.Drawing.PointF;
namespace WangpanClient {
  /// <summary>
  /// Clone copies every field shallowly, then gives the copy its own RetiredGenerations list, so
  /// adding to one task's list does not change the other's; a null list stays null in the copy.
  /// </summary>
  public sealed class DownloadTask { public string Key, Id, Name, Path, Share, Code, Output, State, Note, Sha256, Md5, PendingPublishSha256; public long Size, Done; public int Refreshes=0, Workers=16; public double Rate; public bool DownloadStatisticsAvailable; public long DownloadNetworkBytes; public long DownloadMilliseconds; public List<string> RetiredGenerations=new List<string>(); public string PartGeneration; public string V2Endpoint, V2Instance, V2License, V2Device, V2ResolveOperation, V2ListOperation,V2ShareIdentity,V2Batch,V2CompletedSource,V2DownloadTask; public long V2BindingVersion; public string MediaLock, MediaReference, ProviderId, ProviderType; public string Kind, MediaOutput; public long MediaOutputSize; internal DownloadTask Clone(){DownloadTask copy=(DownloadTask)MemberwiseClone();copy.RetiredGenerations=RetiredGenerations==null?null:new List<string>(RetiredGenerations);return copy;} }
}
namespace Licensing{internal static class ErrorReporter{static readonly object reportLock=new object();static Action pendingReport;static bool draining;static readonly Dictionary<string,string> knownMessages=new Dictionary<string,string>{{"这份授权来自其他服务，记录已保留；请联系授权提供方确认。","这份授权来自其他服务，记录已保留；请联系授权提供方确认。"},{"请先核对原服务地址再切换任务授权","这项任务来自其他服务，下载进度已保留；请联系授权提供方确认。"},{"一次最多加入 20000 个文件路径","一次最多添加 20000 项下载"},{"保存磁盘剩余空间不足","存储空间不足，请释放空间后继续。"},{"保存磁盘不可用","保存磁盘暂不可用，请重新连接磁盘后继续。"},{"保存路径过长，请选择较短目录","保存路径过长，请选择较短的保存目录后重试。"},{"保存目标已存在，请选择其他保存目录","保存目标已存在，请选择其他目录后重试。"},{"保存目录不可重定向","当前保存目录不能使用，请选择普通文件夹后重试。"},{"授权服务已变化，请重新读取分享","授权服务信息已变化，请重新查询链接后继续。"},{"请先选择授权","请先到我的页面激活授权，再读取分享。"},{"请填写网盘分享链接","请填写支持的分享或视频链接后重试。"},{"提取码为四位字母或数字","请填写四位字母或数字的提取码后重试。"},{"请填写完整访问口令","旧任务需要访问口令，请在我的页面填写后继续。"},{"正在暂停，请稍后点击继续","正在保存下载进度，请稍后点击继续。"},{"正在暂停，请等待停止后继续","正在保存下载进度，请稍后点击继续。"},{"请先暂停下载，等待停止后再删除任务。","请先暂停下载，等待停止后再删除任务。"},{"请先通过当前授权读取分享","请先使用当前授权重新读取分享，再加入下载。"}};static WaitCallback drainCallback;internal static void ScheduleReport(string reportPath,string taskKey,Exception error){lock(reportLock){pendingReport=delegate{WriteFailureReport(reportPath,taskKey,error);};if(draining)return;draining=true;}if(drainCallback==null)drainCallback=DrainReports;ThreadPool.QueueUserWorkItem(drainCallback);}internal static string FindErrorMessage(Exception error,string fallback){for(int depth=0;error!=null&&depth<16;depth++,error=error.InnerException){ApiException api=error as ApiException;if(api!=null)return api.Message;string message;if(knownMessages.TryGetValue(error.Message,out message))return message;}return fallback;}internal static string LocalizeMessage(string message){return message!=null&&message.StartsWith("失败（",StringComparison.Ordinal)?GetUserMessage(null):StatusText.LocalizeMessage(message);}internal static string GetUserMessage(Exception error){ApiException api=error as ApiException;return api!=null?api.Message:error is ServiceException?"下载地址暂不可用，原任务已保留。请稍后点击继续。":FindErrorMessage(error,"");}internal static void WriteFailureReport(string reportPath,string taskKey,Exception error){try{FeedbackHistory.RecordException(error,"failure",taskKey);StackFrame[] frames=new StackTrace(error,false).GetFrames()??new StackFrame[0];Dictionary<string,object> report=new Dictionary<string,object>{{"time_utc",DateTime.UtcNow.ToString("o")},{"task_key",taskKey},{"error_type",error.GetType().FullName},{"raw_error",error.ToString()},{"frames",frames.Select(delegate(StackFrame frame){MethodBase method=frame.GetMethod();return new{type=method==null||method.DeclaringType==null?"":method.DeclaringType.FullName,method=method==null?"":method.Name};}).ToArray()}};ApiException api=error as ApiException;if(api!=null){report.Add("error_code",api.ErrorCode);report.Add("http_status",api.StatusCode);report.Add("protocol_error_code",api.ErrorCategory);report.Add("route",api.Route);report.Add("response_kind",api.ResponseKind);}JsonHelper.WriteAllTextAtomic(Path.Combine(Path.GetDirectoryName(reportPath),"last-task-failure.private.json"),JsonHelper.SerializeJson(report));}catch(Exception){}}static void DrainReports(object state){for(;;){Action report;lock(reportLock){report=pendingReport;pendingReport=null;if(report==null){draining=false;break;}}report();}}}}
namespace Licensing{
  /// <summary>
  /// ClickCellButton raises the content-click event only when the filter allows the cell, both
  /// indices are in range, the column is a button column and the cell text is not empty; the
  /// accessible cell's ButtonCell uses the same text test. layoutVersion is only compared for
  /// equality by the accessible objects, so any change makes their cached range and bounds stale.
  /// </summary>
  internal class TaskGridView : DataGridView{internal Func<int,int,bool> CellClickFilter;internal TaskGridView(){AccessibleName="下载任务";}internal bool IsCellActionable(int rowIndex,int columnIndex){return Enabled&&(CellClickFilter==null||CellClickFilter(rowIndex,columnIndex));}internal void ClickCellButton(int rowIndex,int columnIndex){if(IsCellActionable(rowIndex,columnIndex)&&rowIndex>=0&&rowIndex<RowCount&&columnIndex>=0&&columnIndex<ColumnCount&&Columns[columnIndex] is DataGridViewButtonColumn&&!string.IsNullOrEmpty(Convert.ToString(this[columnIndex,rowIndex].Value)))OnCellContentClick(new DataGridViewCellEventArgs(columnIndex,rowIndex));}int layoutVersion=0;
/// <summary>
/// Each of these overrides adds one to layoutVersion before the base handler runs, so even a scroll
/// that leaves the first row unchanged still clears the cached screen bounds.
/// </summary>
protected override void OnScroll(ScrollEventArgs e){layoutVersion++;base.OnScroll(e);}
protected override void OnResize(EventArgs e){layoutVersion++;base.OnResize(e);}
protected override void OnColumnWidthChanged(DataGridViewColumnEventArgs e){layoutVersion++;base.OnColumnWidthChanged(e);}
protected override void OnColumnDisplayIndexChanged(DataGridViewColumnEventArgs e){layoutVersion++;base.OnColumnDisplayIndexChanged(e);}
protected override void OnRowHeightChanged(DataGridViewRowEventArgs e){layoutVersion++;base.OnRowHeightChanged(e);}
    /// <summary>
    /// The grid's accessibility clients see the custom tree below instead of the default
    /// DataGridView one.
    /// </summary>
    protected override AccessibleObject CreateAccessibilityInstance(){return new TaskGridAccessibleObject(this);}
    private sealed class TaskGridAccessibleObject : DataGridViewAccessibleObject {
      private readonly TaskGridView grid;
      internal TaskGridAccessibleObject(TaskGridView owner):base(owner){grid=owner;}
      // Exact visible-row range is tracked only while this accessibility object exists.
      private int firstRow=-1,lastRow=-1,rowCountSeen=-1;
      /// <summary>
      /// Row objects are cached by row index and pruned once they leave the displayed range, so a
      /// client gets the same object for a row for as long as it stays on screen.
      /// </summary>
      private readonly Dictionary<int,TaskRowAccessibleObject> rows=new Dictionary<int,TaskRowAccessibleObject>();
      /// <summary>
      /// visibleSeen, layoutSeen, rowCountSeen and firstRow are the inputs from the last
      /// RefreshRange run; when all four still match, the range is not worked out again.
      /// </summary>
      private bool visibleSeen;
      private int layoutSeen=-1;
      private void RefreshRange(){
        // Until the handle exists, or once the grid is hidden or disposed, the range collapses to
        // -1..-1, so no rows are exposed.
        bool visible=grid.IsHandleCreated&&grid.Visible&&!grid.IsDisposed;
        // FirstDisplayedScrollingRowIndex remains reliable while the accessibility
        // client is reading before WM_PAINT. DisplayedRowCount(false), which returns
        // fully displayed rows, can transiently collapse to one row during that read.
        int first=visible&&grid.RowCount>0?grid.FirstDisplayedScrollingRowIndex:-1;
        // The seen values are updated even when the range turns out unchanged, so the next call
        // can take this fast path.
        if(layoutSeen==grid.layoutVersion&&rowCountSeen==grid.RowCount&&visibleSeen==visible&&firstRow==first)return;
        layoutSeen=grid.layoutVersion;rowCountSeen=grid.RowCount;visibleSeen=visible;
        int start=-1,end=-1;
        // DisplayedRowCount(true) also counts a partly shown last row. Example: first displayed
        // row 10 with five rows shown out of 100 gives the range 10..14, and the Math.Min keeps
        // the end within the last row. If FirstDisplayedScrollingRowIndex is -1, end stays -1.
        if(visible&&grid.RowCount>0){start=first;if(start>=0)end=Math.Min(grid.RowCount-1,start+grid.DisplayedRowCount(true)-1);}
        if(firstRow==start&&lastRow==end)return;
        firstRow=start;lastRow=end;
        // The bounds cache is cleared only when the range really moves; when it stays the same,
        // both caches are kept.
        boundsCache.Clear();
        // The keys are copied with ToArray before rows are removed, because the dictionary cannot
        // change while it is being enumerated. When the range is -1..-1, every cached row is
        // dropped.
        foreach(int row in rows.Keys.Where(IsOutsideRange).ToArray())rows.Remove(row);
      }
      private bool IsOutsideRange(int row){return row<firstRow||row>lastRow;}
      /// <summary>
      /// The column-header row counts as a single child, and only while there are columns, the
      /// headers are shown and the grid is visible.
      /// </summary>
      private int HeaderCount{get{return grid.Columns.Count>0&&grid.ColumnHeadersVisible&&grid.Visible?1:0;}}
      private ScrollBar[] VisibleScrollBars(){return grid.Controls.OfType<ScrollBar>().Where(IsScrollBarVisible).ToArray();}
      private static bool IsScrollBarVisible(ScrollBar bar){return bar.Visible;}
      /// <summary>
      /// Column -1 asks for the bounds of the whole row. Rows outside the displayed range always
      /// get Rectangle.Empty, which makes their accessible objects report Offscreen.
      /// </summary>
      internal Rectangle CellScreenBounds(int row,int column){
        if(grid.IsDisposed||!grid.IsHandleCreated||!grid.Visible)return Rectangle.Empty;
        RefreshRange();
        if(row<firstRow||row>lastRow)return Rectangle.Empty;
        Rectangle client=grid.RectangleToScreen(grid.ClientRectangle);
        // Cached screen rectangles are good only for the grid's current screen position and layout
        // version, so moving the form or any layout change clears them.
        if(client!=screenSeen||boundsLayout!=grid.layoutVersion){boundsCache.Clear();screenSeen=client;boundsLayout=grid.layoutVersion;}
        // The row goes into the high 32 bits and column+1 into the low bits, so column -1 maps to
        // 0. Example: row 3, column 2 gives (3<<32)+3.
        long key=((long)row<<32)+(column+1);Rectangle bounds;
        // A display rectangle with no width or height (a cell that is not shown) is cached as
        // Rectangle.Empty, so the lookup is not repeated.
        if(!boundsCache.TryGetValue(key,out bounds)){Rectangle display=column<0?grid.GetRowDisplayRectangle(row,false):grid.GetCellDisplayRectangle(column,row,false);bounds=display.Width>0&&display.Height>0?grid.RectangleToScreen(display):Rectangle.Empty;boundsCache[key]=bounds;}
        return bounds;
      }
      private Rectangle screenSeen=Rectangle.Empty;
      private int boundsLayout=-1;
      private readonly Dictionary<long,Rectangle> boundsCache=new Dictionary<long,Rectangle>();
      /// <summary>
      /// The row&lt;0 test is needed because an empty range is -1..-1, which would otherwise accept
      /// row -1.
      /// </summary>
      internal TaskRowAccessibleObject GetRowObject(int row){RefreshRange();return row<firstRow||row>lastRow||row<0?null:rows.TryGetValue(row,out TaskRowAccessibleObject cached)?cached:rows[row]=new TaskRowAccessibleObject(this,grid,row);}
      /// <summary>
      /// The row count is added to the name, for example "下载任务，共12项" for twelve tasks.
      /// </summary>
      public override string Name{get{return(string.IsNullOrEmpty(base.Name)?"下载任务":base.Name)+"，共"+grid.RowCount.ToString(CultureInfo.CurrentCulture)+"项";}set{base.Name=value;}}
      public override string Description{get{return"按上下键选择任务，按Ctrl+Home或Ctrl+End跳转首尾，也可使用滚动条查看其他任务。";}}
      /// <summary>
      /// The order of children is header row, then displayed rows, then visible scroll bars, and
      /// GetChild must map indices in the same order. Example: a header, rows 10..14 and one scroll
      /// bar give seven children.
      /// </summary>
      public override int GetChildCount(){RefreshRange();return HeaderCount+(firstRow<0?0:Math.Max(0,lastRow-firstRow+1))+(grid.Visible?VisibleScrollBars().Length:0);}
      /// <summary>
      /// Using the same example, index 0 is the header from the base class, indices 1–5 map to rows
      /// 10–14 and index 6 is the scroll bar; index 7 or more returns null.
      /// </summary>
      public override AccessibleObject GetChild(int index){RefreshRange();if(index<0)return null;int headers=HeaderCount;if(index<headers)return base.GetChild(index);index-=headers;int rowCount=firstRow<0?0:Math.Max(0,lastRow-firstRow+1);if(index<rowCount)return GetRowObject(firstRow+index);index-=rowCount;ScrollBar[] bars=grid.Visible?VisibleScrollBars():new ScrollBar[0];return index>=bars.Length?null:bars[index].AccessibilityObject;}
      /// <summary>
      /// Focus is reported only while the grid holds keyboard focus; a current cell scrolled out of
      /// view yields null because GetRowObject rejects its row.
      /// </summary>
      public override AccessibleObject GetFocused(){return !grid.ContainsFocus||grid.CurrentCell==null?null:(GetRowObject(grid.CurrentCell.RowIndex)?.GetCellObject(grid.CurrentCell.ColumnIndex));}
      public override AccessibleObject GetSelected(){DataGridViewRow current=grid.CurrentRow;return current==null||!current.Selected?null:GetRowObject(current.Index);}
      /// <summary>
      /// Screen coordinates are turned into client ones for the grid's own hit test. Cells and row
      /// headers resolve through the cached row objects, so a hit on a row outside the range gives
      /// null. Scroll bars are checked by their screen bounds, a hit on the column header goes to
      /// the base header row, and any other point inside the grid returns the grid object.
      /// </summary>
      public override AccessibleObject HitTest(int x,int y){Point point=grid.PointToClient(new Point(x,y));var hit=grid.HitTest(point.X,point.Y);if(hit.Type==DataGridViewHitTestType.Cell){var rowObject=GetRowObject(hit.RowIndex);return rowObject?.GetCellObject(hit.ColumnIndex);}if(hit.Type==DataGridViewHitTestType.RowHeader)return GetRowObject(hit.RowIndex);foreach(var bar in VisibleScrollBars()){Rectangle barBounds=bar.RectangleToScreen(bar.ClientRectangle);if(barBounds.Contains(x,y))return bar.AccessibilityObject;}if(hit.Type==DataGridViewHitTestType.ColumnHeader&&HeaderCount>0)return base.GetChild(0).HitTest(x,y);return Bounds.Contains(x,y)?this:null;}
      public override AccessibleObject Navigate(AccessibleNavigation direction){
        if(direction==AccessibleNavigation.FirstChild)return GetChild(0);
        // When there are no children, GetChild(-1) returns null.
        if(direction==AccessibleNavigation.LastChild)return GetChild(GetChildCount()-1);
        return base.Navigate(direction);
      }
    }
    /// <summary>
    /// A row object stores only its index, so after rows are removed Valid turns false and the
    /// object reports no children and empty bounds.
    /// </summary>
    private sealed class TaskRowAccessibleObject : AccessibleObject {
      private readonly TaskGridAccessibleObject owner;
      private readonly TaskGridView grid;
      private readonly int rowIndex;
      internal TaskRowAccessibleObject(TaskGridAccessibleObject parent,TaskGridView view,int row){owner=parent;grid=view;rowIndex=row;}
      private bool Valid{get{return !grid.IsDisposed&&rowIndex>=0&&rowIndex<grid.RowCount;}}
      private readonly Dictionary<int,TaskCellAccessibleObject> cells=new Dictionary<int,TaskCellAccessibleObject>();
      internal Rectangle CellBounds(int column){return owner.CellScreenBounds(rowIndex,column);}
      /// <summary>
      /// The column argument is the model index in grid.Columns, not the display position; the cell
      /// objects are cached so that Beside can find them by reference.
      /// </summary>
      internal AccessibleObject GetCellObject(int column){return!Valid||column<0||column>=grid.Columns.Count?null:cells.TryGetValue(column,out TaskCellAccessibleObject cached)?cached:cells[column]=new TaskCellAccessibleObject(this,grid,rowIndex,column);}
      public override AccessibleObject Parent{get{return owner;}}
      public override AccessibleRole Role{get{return AccessibleRole.Row;}}
      public override string Name{get{return"第"+(rowIndex+1).ToString(CultureInfo.CurrentCulture)+"项";}}
      public override Rectangle Bounds{get{return!Valid?Rectangle.Empty:owner.CellScreenBounds(rowIndex,-1);}}
      /// <summary>
      /// Offscreen is set whenever the row's screen bounds are empty, which covers rows that are
      /// partly outside the displayed range as well as rows that are not laid out.
      /// </summary>
      public override AccessibleStates State{get{return AccessibleStates.Focusable|AccessibleStates.Selectable|(grid.Enabled?AccessibleStates.None:AccessibleStates.Unavailable)|(Valid&&Bounds.Width>0&&Bounds.Height>0?AccessibleStates.None:AccessibleStates.Offscreen)|(Valid&&grid.Rows[rowIndex].Selected?AccessibleStates.Selected:AccessibleStates.None);}}
      public override int GetChildCount(){return!Valid?0:grid.Columns.GetColumnCount(DataGridViewElementStates.Visible);}
      /// <summary>
      /// Children follow the on-screen column order. Example: visible columns with Index 0,1,2 and
      /// DisplayIndex 2,0,1 make child 0 the cell of column Index 1.
      /// </summary>
      public override AccessibleObject GetChild(int child){var columns=grid.Columns.Cast<DataGridViewColumn>().Where(IsColumnVisible).OrderBy(GetDisplayIndex).ToArray();return child<0||child>=columns.Length?null:GetCellObject(columns[child].Index);}
      private static bool IsColumnVisible(DataGridViewColumn column){return column.Visible;}
      private static int GetDisplayIndex(DataGridViewColumn column){return column.DisplayIndex;}
      public override AccessibleObject GetFocused(){return!grid.ContainsFocus||grid.CurrentCell==null||grid.CurrentCell.RowIndex!=rowIndex?null:GetCellObject(grid.CurrentCell.ColumnIndex);}
      public override AccessibleObject GetSelected(){return!Valid||!grid.Rows[rowIndex].Selected?null:this;}
      public override string DefaultAction{get{return"选择";}}
      public override void DoDefaultAction(){Select(AccessibleSelection.TakeFocus|AccessibleSelection.TakeSelection);}
      /// <summary>
      /// Taking or adding the selection moves the current cell to the row's first visible column
      /// and then marks the row selected. RemoveSelection is applied last, so if it is combined
      /// with a take flag the row ends up not selected.
      /// </summary>
      public override void Select(AccessibleSelection flags){if(!Valid||!grid.Enabled)return;if((flags&(AccessibleSelection.TakeFocus|AccessibleSelection.TakeSelection|AccessibleSelection.AddSelection))!=0){DataGridViewColumn first=grid.Columns.GetFirstColumn(DataGridViewElementStates.Visible);if(first!=null)grid.CurrentCell=grid[first.Index,rowIndex];grid.Rows[rowIndex].Selected=true;}if((flags&AccessibleSelection.TakeFocus)!=0)grid.Focus();if((flags&AccessibleSelection.RemoveSelection)!=0)grid.Rows[rowIndex].Selected=false;}
      /// <summary>
      /// Moving up or down goes through the owner, so moving past the displayed range, or past the
      /// first or last row, returns null.
      /// </summary>
      public override AccessibleObject Navigate(AccessibleNavigation direction){switch(direction){case AccessibleNavigation.FirstChild:return GetChild(0);case AccessibleNavigation.LastChild:return GetChild(GetChildCount()-1);case AccessibleNavigation.Up:case AccessibleNavigation.Previous:return owner.GetRowObject(rowIndex-1);case AccessibleNavigation.Down:case AccessibleNavigation.Next:return owner.GetRowObject(rowIndex+1);default:return null;}}
    }
    private sealed class TaskCellAccessibleObject : AccessibleObject {
      private readonly TaskRowAccessibleObject row;
      private readonly TaskGridView grid;
      private readonly int rowIndex;
      private readonly int columnIndex;
      internal TaskCellAccessibleObject(TaskRowAccessibleObject parent,TaskGridView view,int rowPosition,int columnPosition){row=parent;grid=view;rowIndex=rowPosition;columnIndex=columnPosition;}
      private bool Valid{get{return!grid.IsDisposed&&rowIndex>=0&&rowIndex<grid.RowCount&&columnIndex>=0&&columnIndex<grid.ColumnCount;}}
      public override AccessibleObject Parent{get{return row;}}
      /// <summary>
      /// A button column cell whose text is empty is exposed as a plain cell, in line with
      /// ClickCellButton ignoring such cells.
      /// </summary>
      private bool ButtonCell{get{return Valid&&grid.Columns[columnIndex] is DataGridViewButtonColumn&&!string.IsNullOrEmpty(Value);}}
      public override AccessibleRole Role{get{return ButtonCell?AccessibleRole.PushButton:AccessibleRole.Cell;}}
      public override string Name{get{return(Valid?grid.Columns[columnIndex].HeaderText:string.Empty)+"，第"+(rowIndex+1).ToString(CultureInfo.CurrentCulture)+"项";}}
      public override string Value{get{return Valid?Convert.ToString(grid[columnIndex,rowIndex].Value,CultureInfo.CurrentCulture):string.Empty;}}
      public override Rectangle Bounds{get{return!Valid?Rectangle.Empty:row.CellBounds(columnIndex);}}
      /// <summary>
      /// The cell takes on its row's states (Offscreen, Selected, Unavailable) and adds Unavailable
      /// for a button that the click filter rejects.
      /// </summary>
      public override AccessibleStates State{get{return AccessibleStates.ReadOnly|row.State|(ButtonCell&&!grid.IsCellActionable(rowIndex,columnIndex)?AccessibleStates.Unavailable:AccessibleStates.None)|(Valid&&grid.ContainsFocus&&grid.CurrentCellAddress.X==columnIndex&&grid.CurrentCellAddress.Y==rowIndex?AccessibleStates.Focused:AccessibleStates.None);}}
      /// <summary>
      /// A button that cannot be used at the moment reports an empty default action rather than
      /// "执行".
      /// </summary>
      public override string DefaultAction{get{return!ButtonCell?"选择":grid.IsCellActionable(rowIndex,columnIndex)?"执行":"";}}
      /// <summary>
      /// ClickCellButton checks the filter and the range again, so this call does nothing when the
      /// button is not usable.
      /// </summary>
      public override void DoDefaultAction(){if(ButtonCell)grid.ClickCellButton(rowIndex,columnIndex);else Select(AccessibleSelection.TakeFocus|AccessibleSelection.TakeSelection);}
      public override void Select(AccessibleSelection flags){if(!Valid||!grid.Enabled)return;if((flags&(AccessibleSelection.TakeFocus|AccessibleSelection.TakeSelection|AccessibleSelection.AddSelection))!=0){grid.CurrentCell=grid[columnIndex,rowIndex];grid.Rows[rowIndex].Selected=true;}if((flags&AccessibleSelection.TakeFocus)!=0)grid.Focus();if((flags&AccessibleSelection.RemoveSelection)!=0)grid.Rows[rowIndex].Selected=false;}
      /// <summary>
      /// Up and Down keep the same model column in the next row; they give null when that row is
      /// outside the displayed range.
      /// </summary>
      public override AccessibleObject Navigate(AccessibleNavigation direction){if(direction==AccessibleNavigation.Left||direction==AccessibleNavigation.Previous)return Beside(-1);if(direction==AccessibleNavigation.Right||direction==AccessibleNavigation.Next)return Beside(1);if(direction==AccessibleNavigation.Up||direction==AccessibleNavigation.Down)return row.Navigate(direction) is TaskRowAccessibleObject neighbour?neighbour.GetCellObject(columnIndex):null;return null;}
      /// <summary>
      /// The loop walks the row's children in display order until GetChild returns null, and it
      /// finds this cell by reference, which works because GetCellObject returns cached instances.
      /// The step past either end gives null, and a cell in a hidden column is never found, so it
      /// gives null as well.
      /// </summary>
      private AccessibleObject Beside(int step){for(int i=0;row.GetChild(i) is AccessibleObject cell;i++)if(ReferenceEquals(cell,this))return row.GetChild(i+step);return null;}
    }
  }
}
