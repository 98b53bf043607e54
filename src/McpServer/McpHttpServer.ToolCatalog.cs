/*
 * Builds the catalogue of tools the server advertises: each entry is a dictionary with a name, a
 * description and a JSON-Schema-style inputSchema, assembled by two local helpers, P for a single
 * property and Tool for a whole entry. ToolList first fills one list with the drawing, layer,
 * block, view, plot and UI tools and may extend it through AppendHeadlessApiTools. It then runs
 * Annotate over every dictionary and appends the alignment and terrain tools. With full set it
 * returns that whole list. Otherwise it returns a short list: four gateway tools plus the
 * cadqto_status entry, taken by reference from the full list, with Annotate run on any entry that
 * lacks an annotations key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.McpServer
{
    public sealed partial class McpHttpServer
    {
        /// <summary>
        /// Called with no argument it yields the lean catalogue, and only full:true yields every
        /// tool. The whole catalogue is constructed on every call, even in lean mode where all but
        /// one entry is dropped, because cadqto_status is picked out of the long list by name
        /// rather than built on its own. Each entry written here is a freshly allocated
        /// Dictionary&lt;string, object&gt;, so changes a caller makes to one result do not carry
        /// into the next call. Result order is insertion order. In lean mode that is cadqto_read,
        /// cadqto_write, cadqto_tools, cadqto_tool_schema, then cadqto_status.
        /// </summary>
        List<object> ToolList(bool full = false)
        {
            // Builds one property schema with exactly two keys, type and description, and nothing
            // else. The type string is written through as given, so the catalogue mixes 'number'
            // and 'integer' according to what each call site passes. No default, enum, minimum or
            // items key is ever emitted. Every default value, allowed choice and range in this
            // catalogue therefore exists only in the description text, and nothing in the schema
            // enforces it. Example: P("integer", "Max matches (default 8).") becomes
            // {type:"integer", description:"Max matches (default 8)."}, and the 8 is prose only.
            Dictionary<string, object> P(string type, string desc) =>
                new Dictionary<string, object> { ["type"] = type, ["description"] = desc };
            // Wraps a name, a description, a property map and an optional required list into one
            // catalogue entry. props is stored as given, so the caller's dictionary object becomes
            // inputSchema.properties itself. Tools with no arguments pass an empty dictionary and
            // still get an empty properties object. The required list is emitted only when it has
            // members, which makes null and an empty list interchangeable at call sites. Example:
            // Tool("x", "d", {a:P(...)}, new List<string>{"a"}) returns {name:"x",
            // description:"d", inputSchema:{type:"object", properties:{a:{...}}, required:["a"]}}.
            Dictionary<string, object> Tool(string name, string desc, Dictionary<string, object> props, List<string> req)
            {
                // ets is the inputSchema object. Its type is always 'object' because every tool
                // takes a single argument object whose keys are the listed properties.
                // additionalProperties is never set, so this schema does not itself reject unknown
                // keys. Where a tool description says unknown keys are refused, that rule is not
                // expressed here. Renaming a property key in props changes the argument name
                // callers are told to send, so it has to match the name the tool's handler reads.
                var ets = new Dictionary<string, object>
                {
                    ["type"] = "object",
                    ["properties"] = props,
                };
                // Leaves out the required key when req is null or has no elements. Several call
                // sites pass new List<string>() (view_zoom, terrain_put, terrain_list) and get the
                // same output as passing null: an inputSchema with type and properties only.
                // Omitting the key instead of writing an empty array keeps the schema valid under
                // JSON Schema drafts that demand at least one element in required. Adding a name
                // to a required list makes hosts treat that argument as mandatory, but nothing
                // here checks that the name also appears in props.
                if (req != null && req.Count > 0) ets["required"] = req;
                // The entry keys name, description and inputSchema are the field names an MCP tool
                // listing uses. Later code depends on the name key: the lean path finds
                // cadqto_status by reading that key as a string, so a tool whose name were stored
                // elsewhere or as a non-string would not be matched. Annotate is later called on
                // these dictionaries, and the lean path tests them for an annotations key. That is
                // why each entry stays a mutable dictionary rather than a fixed record.
                return new Dictionary<string, object>
                {
                    ["name"] = name,
                    ["description"] = desc,
                    ["inputSchema"] = ets,
                };
            }

            // The main catalogue, in the order it is returned in full mode. It starts with the
            // session and journal tools (cadqto_status, op status and listing, batch, route and
            // headless API discovery tools). Then come entity creation, query and editing, layers,
            // blocks, rendering, drawing files, solids, change sets, layouts, xrefs, selection,
            // quality checks, plotting, geometric edits, images and underlays, scene snapshots,
            // command scripting and finally UI automation. Every element is a Tool(...) result and
            // so a Dictionary<string, object>, which the pattern tests below rely on. Names must
            // stay unique and exact, because cadqto_status is located by name and the gateway
            // tools take these names as their tool argument.
            var tools = new List<object>
            {
            Tool("cadqto_status", "QUANTITY PLUGIN STATUS: version, host year, features root, loaded feature packages, and license state. Call this FIRST to know whether the takeoff plugin is present in this CAD session.", new Dictionary<string, object>(), null),
            Tool("cadqto_op_status", "Query the idempotency journal for one opId. Returns {found, state:'done'|'failed'|'in_progress'|'unknown', tool, startedUtc, finishedUtc, resultAvailable, text?}. Use it after a timeout: state='unknown' means the op never registered (safe to retry); 'done'/'failed' means it ran and re-sending the same opId will NOT run it again.", new Dictionary<string, object>
            {
                ["opId"] = P("string", "The opId sent as params._meta.opId."),
            }, new List<string> { "opId" }),
            Tool("cadqto_op_list", "LIST idempotency-journal entries, newest first. Args: {since? ('1h'|'30m'|'7d'|ISO), state? ('done'|'failed'|'in_progress'|'unknown'), limit? (default 50)}. Use it to see how many uncertain operations accumulated before drilling into one with cadqto_op_status.", new Dictionary<string, object>
            {
                ["since"] = P("string", "Time window: 1h / 30m / 7d / ISO timestamp. Default: all (kept 7 days)."),
                ["state"] = P("string", "Filter by state."),
                ["limit"] = P("number", "Max rows (default 50)."),
            }, null),
            Tool("cadqto_api_batch_items", "Run ONE headless API N times, each item journaled under its own opId (opIdBase#index). Re-sending with the same opIdBase replays finished items and only retries failed ones -- this is per-item resume, unlike cadqto_api_batch which is a pipeline. Args: {api, items:[args objects], opIdBase?}. Returns {opIdBase, count, succeeded, failed, replayed, items:[{index,state,replayed,result|error}]}.", new Dictionary<string, object>
            {
                ["api"] = P("string", "API route, e.g. civil.model.create."),
                ["items"] = P("array", "One args object per item."),
                ["opIdBase"] = P("string", "Idempotency base. Reuse it to resume. Auto-generated when omitted."),
                ["retryFailed"] = P("boolean", "Also re-run items that previously FAILED with identical args (default false: replay the failure)."),
            }, new List<string> { "api", "items" }),
            Tool("cadqto_features", "LIST loaded takeoff feature packages (id / version / active). Empty list usually means the quantity plugin is not loaded or no package is installed.", new Dictionary<string, object>(), null),
            Tool("cadqto_routes", "LIST the takeoff plugin's routable capabilities: tab / panel / button / route. `registered` says whether the route is wired in the command gateway; `headless` says whether it can run without UI (currently false = interactive).", new Dictionary<string, object>(), null),
            Tool("cadqto_route_run", "RUN one takeoff route by name (from cadqto_routes). Routes are INTERACTIVE today: the call may open a panel or wait for entity selection, and returns only {executed:true} — no business result. Use for driving the plugin, not for unattended computation.", new Dictionary<string, object>
            {
                ["route"] = P("string", "Route name from cadqto_routes, e.g. 'CADQTO_ZBBZ'."),
            }, new List<string> { "route" }),
            Tool("cadqto_api_list", "LIST the FULL headless API catalog (every route + its argsSchema — EXPENSIVE, ~1k tokens per call). Prefer cadqto_api_search (cheap, keyword) then cadqto_api_schema (one entry) for normal work; use this only when you genuinely need the whole catalog at once.", new Dictionary<string, object>(), null),
            Tool("cadqto_api_search", "SEARCH the headless takeoff API catalog — Layer 1 (Catalog) of progressive discovery. Returns matching {api, title, featureId, readOnly, score} WITHOUT argsSchema, so it is cheap (safe to call repeatedly). Use this instead of paging the whole catalog when you roughly know what you want: e.g. 'civil 混凝土', '单位', '坐标', '坐标标注'. An empty query lists every API in slim form. Flow: cadqto_api_search → cadqto_api_schema → cadqto_api_call.", new Dictionary<string, object>
            {
                ["query"] = P("string", "Keywords: route fragment or Chinese/English words, e.g. 'civil calculate' or '土建 混凝土'."),
                ["limit"] = P("integer", "Max matches (default 8)."),
            }, null),
            Tool("cadqto_api_schema", "INSPECT one headless API — Layer 2 (Inspect): returns the full {api, title, description, argsSchema, readOnly} for ONE route. Call after cadqto_api_search, then execute with cadqto_api_call using args that match argsSchema. Unknown route returns the closest candidates instead of a bare error.", new Dictionary<string, object>
            {
                ["api"] = P("string", "API route exactly as returned by cadqto_api_search, e.g. 'civil.calculate'."),
            }, new List<string> { "api" }),
            Tool("cadqto_api_batch", "RUN several headless APIs in ONE round-trip, chaining results via `$name.path` references. This is the 'CLI pipeline' equivalent: N API calls cost 1 LLM round-trip instead of N. ONLY the LAST step returns its full `data`; earlier steps return {ok, ms, bytes, preview} (400 chars) — reference their full result with `$name.path` in a later step's args. Args: {ops:[{api, args, as?}]} (max 20, stops at the first failure). Example: [{api:'entity.query', args:{type:'Circle'}, as:'c'}, {api:'civil.calculate', args:{members:'$c.data.entities'}}].", new Dictionary<string, object>
            {
                ["ops"] = P("array", "Ordered steps: [{api:'<route from cadqto_api_search>', args:{...}, as:'<optional variable name>'}]"),
                ["opIdBase"] = P("string", "Per-step resume base. Each step is keyed by base#index:hash(resolved args) -- reuse it to replay finished steps and continue from the first failed one."),
                ["retryFailed"] = P("boolean", "Also re-run steps that previously failed with identical args (default false: replay the failure)."),
            }, new List<string> { "ops" }),
            Tool("cadqto_api_call", "CALL one headless API (see cadqto_api_list). Pass `args` as an object matching the API's argsSchema. Runs without UI; safe for unattended automation when readOnly=true.", new Dictionary<string, object>
            {
                ["api"] = P("string", "API route from cadqto_api_list, e.g. 'tools.coordinate.format'."),
                ["args"] = P("object", "Arguments object (see argsSchema)."),
            }, new List<string> { "api" }),
            Tool("entity_list", "List ALL model-space entities (use entity_query for scoped/token-saving retrieval). Optional filter: 'circle', 'type:Line', 'color:1'.", new Dictionary<string, object>
            {
                ["filter"] = P("string", "Optional filter token, e.g. 'circle', 'type:Line', 'color:1'."),
            }, null),
            Tool("entity_create", @"GENERATE entities via the C# EntityFactory -- the ENGINE'S PRIMARY PURPOSE: the LLM states the entity TYPE + params, the engine constructs it DIRECTLY through the low-level AutoCAD .NET API with zero coordinate ambiguity -- NEVER via the command line. FULL TYPE LIST (30+): Line{start,end} | Circle{center,radius} | Arc{center,radius,start_angle,end_angle} | Polyline{points,closed,elevation} | Rectangle{corner|center,width,height,elevation} | Ellipse{center,major_axis_x/y,minor_ratio} | Spline{points,closed} | Text{position,text,height,rotation} | MText{position,text,height,width} | Dimension/AlignedDimension{p1,p2,dim_point} | RotatedDimension{xline1,xline2,dim_point,rotation} | RadialDimension{center,chord_point,leader_length} | DiametricDimension{chord_point,far_chord_point,leader_length} | OrdinateDimension{origin,leader_end,is_x_datum} | Point/DBPoint{position} | Ray{base,dir_x/y/z} | Xline{base,dir_x/y/z} | Solid{p1..p4} | Helix{axis_base,start,axis_x/y/z,height,turns} | Hatch{points,pattern} | Region{points} | BlockReference{block,position} | Box/Solid3d{length,width,height,center} | Sphere{radius,center} | Cylinder{height,radius,center} | Cone{height,radius,center} | Wedge{length,width,height,center} | Torus{major_radius,minor_radius,center} | Leader{points} | MLeader{points,text} | Table{position,rows,cols,row_height,col_width} | Layer{name}. Pass a single {type,params} OR {items:[...]} for batch. Returns {ok, created:[{handle,type}], errors, count}. ALWAYS verify by reading back with entity_get. Note the field name changes on the way back: entity_get returns `vertices:[[x,y],...]` while entity_create takes `points:[{x,y},...]` (both shapes are accepted now, but you must rename the KEY from vertices to points). Polyline/Rectangle accept elevation (default 0) - it is applied BEFORE the vertices are added, because a 2D vertex's plane comes from Elevation+Normal and changing it afterwards may not move them.", new Dictionary<string, object>
            {
                ["type"] = P("string", "Entity type (see full list in description)."),
                ["params"] = P("object", "Type-specific parameters (see description)."),
                ["items"] = P("array", "Optional batch: array of {type, params}."),
            }, null),
            Tool("entity_get", "Get full geometry + XData of ONE entity by handle. Use to read EXACT coordinates/geometry CAD already computed (never recompute in the LLM).", new Dictionary<string, object>
            {
                ["handle"] = P("string", "Entity handle (hex string)."),
            }, new List<string> { "handle" }),
            Tool("entity_query", "SCOPED retrieval / FILTER -- returns only the minimal entities the LLM needs (token-saving). Filter by type/layer/bounding-box/near-point, capped by limit. Args are STRICTLY validated: unknown keys are REJECTED with kind=invalid_input and the allowed list (they used to be silently ignored, so a typo like 'limits' or a top-level radius returned the whole drawing and looked like a filter result). 'bounds' and 'limits' are aliases. near accepts {x,y,radius} or [x,y] with radius also allowed at top level -- a radius is REQUIRED, because defaulting it to 0 silently degrades the filter to 'exact centre point'. It does NOT filter by handle - passing handle/handles is rejected (use entity_get for that). Returns {ok, count, limit, truncated, applied, skippedNoExtents, notes, entities:[{handle,type,layer,...compact geometry}]}. 'applied' echoes the filters that actually took effect, so 'filtered nothing' and 'filter never arrived' are distinguishable. ALWAYS check 'truncated': when true MORE entities matched than were returned -- treating the list as complete will silently corrupt any count/statistics you derive from it. Entities without a valid extents (Point/Ray/degenerate 3D) are excluded from spatial filters and counted in skippedNoExtents instead of failing the whole query.", new Dictionary<string, object>
            {
                ["type"] = P("string", "Entity type, e.g. 'Circle', 'Polyline', 'Line' (optional)."),
                ["layer"] = P("string", "Layer name (optional)."),
                ["bounds"] = P("object", "Optional {minx,miny,maxx,maxy} (alias: limits) -- only entities intersecting this box."),
                ["near"] = P("object", "Optional {x,y,radius} or [x,y] -- only entities whose bbox CENTRE is within radius."),
                ["radius"] = P("number", "Radius for near, if not given inside near. Required for near."),
                ["limit"] = P("integer", "Max results (default 50)."),
            }, null),
            Tool("entity_erase", "ERASE one OR MANY entities in ONE transaction. Args: {handle} OR {handles:[h1,h2,...]} (both may be combined). Pure .NET DBObject.Erase -- NEVER the native _ERASE command (which stalls on the 'Select objects:' prompt). A bad handle does NOT abort the batch. Returns {ok, erased:[...], count, errors:[{handle,error}]}. To wipe the whole canvas use entity_clear instead.", new Dictionary<string, object>
            {
                ["handle"] = P("string", "Entity handle (hex string)."),
                ["handles"] = P("array", "Optional batch of entity handles (hex strings)."),
            }, null),
            Tool("entity_clear", "CLEAR the canvas: erase ALL user entities in MODEL SPACE in one transaction. PRESERVES drawing structure -- layer table, block DEFINITIONS, layouts, dim/text styles, UCS are untouched (only model-space entities go). This is the SAFE reset for autonomous test runs, replacing '_ERASE _ALL' which hangs on the command line. Args: {filter?:'type:Line'|'layer:AXIS', dry_run?:true}. dry_run reports what WOULD be erased without touching anything. Returns {ok, scanned, erased_count, remaining, erased:[...] (<=60), errors}.", new Dictionary<string, object>
            {
                ["filter"] = P("string", "Optional 'type:<EntityType>' or 'layer:<LayerName>' to limit the wipe."),
                ["dry_run"] = P("boolean", "If true, only report what would be erased."),
            }, null),
            Tool("entity_native_command", @"Send ONE raw AutoCAD command string (queued, async). This is the NARROW fallback entry -- use entity_create / entity_zoom_* / entity_erase for all normal operations; reserve this for session-level or LISP commands that have no C# equivalent (e.g. NETLOAD, QUIT, FILEDIA, SETVAR). CAD executes & solves geometry.", new Dictionary<string, object>
            {
                ["command"] = P("string", "Raw AutoCAD command, e.g. '._CIRCLE 500,400 100 '"),
            }, new List<string> { "command" }),
            Tool("entity_get_view", "READ the current view: center point, view height, and whether it is a 3D view. Use it before entity_render/entity_zoom_* so the image covers the region you think it does.", new Dictionary<string, object>(), null),
            Tool("entity_zoom_center", "Center the viewport on (cx,cy) showing a span (height in drawing units). Follows the active drawing location in real time.", new Dictionary<string, object>
            {
                ["cx"] = P("number", "center x"),
                ["cy"] = P("number", "center y"),
                ["span"] = P("number", "view height in drawing units"),
            }, new List<string> { "cx", "cy", "span" }),
            Tool("entity_zoom_window", "Zoom to a window bounding box (minx,miny)-(maxx,maxy).", new Dictionary<string, object>
            {
                ["minx"] = P("number", "min x"),
                ["miny"] = P("number", "min y"),
                ["maxx"] = P("number", "max x"),
                ["maxy"] = P("number", "max y"),
            }, new List<string> { "minx", "miny", "maxx", "maxy" }),
            Tool("entity_set_follow", "Toggle auto viewport-follow after each draw (default ON) so the user sees every step. Pass on:0 to disable, on:1 to enable.", new Dictionary<string, object>
            {
                ["on"] = P("integer", "1=enable, 0=disable auto-follow"),
            }, new List<string> { "on" }),
            Tool("entity_get_selection", "PERCEIVE the user's CURRENT selection set (PICKFIRST). Returns has_selection/count and a minimal geometry summary (handle/type/layer/compact geometry) per selected entity. Use this to act on 'the entity the user just clicked' instead of guessing a handle.", new Dictionary<string, object>(), null),
            Tool("entity_select", "SET the PICKFIRST implied selection to the given handles (bidirectional selection). Lets the LLM highlight entities for the user and make subsequent native commands act on them.", new Dictionary<string, object>
            {
                ["handles"] = P("array", "Entity handles (hex strings) to select."),
            }, new List<string> { "handles" }),
            Tool("entity_undo", "Undo the last CAD action (single UNDO step). Safety net for autonomous editing; returns a jobId -- poll command_status.", new Dictionary<string, object>(), null),
            Tool("command_status", "Poll the result of a native command (entity_native_command / entity_undo).", new Dictionary<string, object>
            {
                ["jobId"] = P("string", "Job id returned by the initiating command."),
            }, new List<string> { "jobId" }),
            Tool("entity_get_active_command", "PERCEIVE AutoCAD's CURRENT command-line AND UI/editor state -- the missing half of the closed loop. Returns command-line fields: has_active_command (CMDACTIVE bit0 / !IsQuiescent / modal), command_in_progress (real-time command name, no lag), prompt_text (the EXACT command-line prompt e.g. 'LINE 指定第一个点：' -- this is what you want for diagnosing a stuck command), is_quiescent (AutoCAD's own fully-idle flag), is_interactive_waiting (one of OUR jobs blocked on input), pending_job_id, cmdactive_raw. PLUS extended UI/editor-state fields that silently break SendStringToExecute or corrupt geometry: has_modal_dialog (a BLOCKING modal dialog is up -- commands get swallowed, REFUSE to send; this was previously invisible), transparent_active (CMDACTIVE bit1, a transparent 'ZOOM/'PAN nested in another command), osmode (running object-snap mask; non-zero bends typed points to snap locations), tilemode (1=MODEL, 0=PAPER/LAYOUT -- commands in layout draw outside viewports), ucs_active (a non-world UCS is in effect -- entered coords are UCS not WCS), edit_context (none/bedit/readonly -- drawing lands in the wrong database or is rejected), file_dialog_enabled (FILEDIA/ATTDIA non-zero -- a native command needing a file/attribute pick will pop a blocking dialog). Call this ONLY when command_status reports outcome=stuck (local self-heal failed) -- NOT on the happy path. If has_modal_dialog=true, do NOT send commands; wait or cancel the dialog first. Each native command already self-heals locally (sends Esc to break out of stuck prompts) so the cloud rarely needs this.", new Dictionary<string, object>(), null),
            Tool("entity_cancel_command", "Cancel the CURRENT active command (counterpart to entity_get_active_command). Sends DOUBLE Esc to break out of any nested command prompt and return the doc to idle. Normally UNNEEDED -- native commands self-heal locally. Call this only when command_status reports outcome=stuck and you need to force-clear before replanning. Poll entity_get_active_command to confirm idle.", new Dictionary<string, object>(), null),
            Tool("entity_set_props", "EDIT entity properties (the EDIT-LAYER foundation): set layer/color/linetype/lineweight on an existing entity by handle. Args: {handle, layer?, color? (name or ACI index), linetype?, lineweight?}. Color names: red/yellow/green/cyan/blue/magenta/white/black. Returns {ok, results, errors}. THIS is the tool that makes axis lines dashed (linetype=CENTER), recolors entities, moves them to layers. Use AFTER entity_create/entity_list to get handles.", new Dictionary<string, object>
            {
                ["handle"] = P("string", "Entity handle (hex string)."),
                ["handles"] = P("array", "Batch of handles (alternative to single 'handle'); layer/color/linetype/lineweight apply to ALL of them."),
                ["layer"] = P("string", "Optional target layer name."),
                ["color"] = P("string", "Optional color name or ACI index (e.g. 'red' or 1)."),
                ["linetype"] = P("string", "Optional linetype name (e.g. 'CENTER', 'DASHED')."),
                ["lineweight"] = P("integer", "Optional lineweight (0-211)."),
            }, null),
            Tool("entity_move", "MOVE an entity (or handles[]) by delta. Args: {handle|handles:[...], dx, dy, dz?}. Uses TransformBy -- zero coordinate error, NEVER the command line. Returns {op:'move', results:[{handle}], errors}.", new Dictionary<string, object>
            {
                ["handle"] = P("string", "Entity handle."),
                ["handles"] = P("array", "Optional batch of handles."),
                ["dx"] = P("number", "X delta."),
                ["dy"] = P("number", "Y delta."),
            }, null),
            Tool("entity_copy", "COPY an entity (or handles[]) to a new location. Args: {handle|handles, dx, dy}. Returns new handles. Uses GetTransformedCopy.", new Dictionary<string, object>
            {
                ["handle"] = P("string", "Entity handle."),
                ["handles"] = P("array", "Optional batch."),
                ["dx"] = P("number", "X delta."),
                ["dy"] = P("number", "Y delta."),
            }, null),
            Tool("entity_rotate", "ROTATE an entity (or handles[]) around a pivot. Args: {handle|handles, angle (degrees), pivot:{x,y}, axis?:{x,y,z} (default Z)}. axis lets you tilt 3D solids (sloped beams/pipes) in one call. Returns {op:'rotate', results}.", new Dictionary<string, object>
            {
                ["handle"] = P("string", "Entity handle."),
                ["handles"] = P("array", "Optional batch handles."),
                ["angle"] = P("number", "Rotation angle in DEGREES."),
                ["pivot"] = P("object", "{x,y,z} pivot point."),
                ["axis"] = P("object", "Rotation axis {x,y,z}; default (0,0,1)."),
            }, null),
            Tool("entity_scale", "SCALE an entity (or handles[]) from a pivot. Args: {handle|handles, factor, pivot:{x,y}}.", new Dictionary<string, object>
            {
                ["handle"] = P("string", "Entity handle."),
                ["factor"] = P("number", "Scale factor."),
                ["pivot"] = P("object", "{x,y} pivot point."),
            }, null),
            Tool("entity_mirror", "MIRROR an entity (or handles[]) across a line. Args: {handle|handles, p1:{x,y}, p2:{x,y}}.", new Dictionary<string, object>
            {
                ["handle"] = P("string", "Entity handle."),
                ["p1"] = P("object", "{x,y} first mirror axis point."),
                ["p2"] = P("object", "{x,y} second mirror axis point."),
            }, null),
            Tool("entity_measure", "MEASURE: (a) distance {from,to}; (b) ONE entity {handle}; (c) AGGREGATE {handles} or {layer} or {type}. Returns drawing-unit numbers by default PLUS insunits/sourceUnit/unitKnown/unitSource -- pass {unit} to convert everything (length x f, area x f^2, volume x f^3). Aggregate returns {count, volumeTotal, areaTotal, lengthTotal, byLayer} -- one call instead of N. bbox has width(X)/height(Y)/depth(Z)+size[3]. Solid3d volume from MassProperties (omitted when degenerate); surface area NOT available.", new Dictionary<string, object>
            {
                ["handle"] = P("string", "Measure ONE entity by handle."),
                ["handles"] = P("array", "Aggregate mode: handles to sum up."),
                ["layer"] = P("string", "Aggregate mode: only entities on this layer."),
                ["type"] = P("string", "Aggregate mode: only this type (Solid3d, Line, Box/Solid3d alias...)."),
                ["unit"] = P("string", "Target unit for ALL length values: mm|cm|m|inch|feet. Default = drawing unit (INSUNITS)."),
                ["detail"] = P("boolean", "Aggregate mode: also list per-entity rows (default false)."),
                ["limit"] = P("number", "Aggregate detail cap (default 200)."),
                ["from"] = P("object", "Optional start point {x,y}."),
                ["to"] = P("object", "Optional end point {x,y}."),
            }, null),
            Tool("entity_replace", "REPLACE an entity: erase old + create new of a given type at its position. Args: {handle, type, params} (params same schema as entity_create). Returns {ok, handle(new)}.", new Dictionary<string, object>
            {
                ["handle"] = P("string", "Old entity handle."),
                ["type"] = P("string", "New entity type (see entity_create types)."),
                ["params"] = P("object", "New entity params."),
            }, null),
            Tool("find_replace_text", "FIND & REPLACE text across ALL model-space DBText/MText. Args: {find, replace}. Returns {ok, replaced:[handles], count}.", new Dictionary<string, object>
            {
                ["find"] = P("string", "Text to find."),
                ["replace"] = P("string", "Replacement text."),
            }, null),
            Tool("layer_list", "LIST all layers with properties (color/frozen/locked/off). Returns {ok, layers:[{name,color,frozen,locked,off}]}.", new Dictionary<string, object>(), null),
            Tool("layer_create", "CREATE a layer. Args: {name, color?, linetype?, lineweight?, description?}. color = ACI integer (1-255) or hex string (e.g. \"#FF0000\"); linetype = name from acad.lin (loaded on demand); lineweight = mm integer (e.g. 0.3mm -> 30) or 0; description = free text. Idempotent (returns existing layer if name exists, reporting created:false). Returns {ok, layer, created, color, linetype, lineweight, warning?}.", new Dictionary<string, object>
            {
                ["name"] = P("string", "Layer name."),
                ["color"] = P("string", "ACI integer 1-255 (as string) OR hex '#RRGGBB'. Optional."),
                ["linetype"] = P("string", "Linetype name (e.g. \"DASHED\"). Loaded from acad.lin on demand. Optional."),
                ["lineweight"] = P("string", "Lineweight in 1/100mm integer (e.g. \"30\" = 0.30mm) or \"0\". Optional."),
                ["description"] = P("string", "Free-text layer description. Optional."),
            }, new List<string> { "name" }),
            Tool("layer_set_current", "SET the current layer (CLAYER system variable). Args: {name}. New entities land on this layer.", new Dictionary<string, object>
            {
                ["name"] = P("string", "Layer name to make current."),
            }, null),
            Tool("layer_freeze", "FREEZE a layer. Args: {name}. Returns {ok, frozen:true}.", new Dictionary<string, object>
            {
                ["name"] = P("string", "Layer name."),
            }, null),
            Tool("layer_thaw", "THAW a frozen layer. Args: {name}.", new Dictionary<string, object>
            {
                ["name"] = P("string", "Layer name."),
            }, null),
            Tool("layer_lock", "LOCK a layer (visible but not editable). Args: {name}.", new Dictionary<string, object>
            {
                ["name"] = P("string", "Layer name."),
            }, null),
            Tool("layer_unlock", "UNLOCK a layer. Args: {name}.", new Dictionary<string, object>
            {
                ["name"] = P("string", "Layer name."),
            }, null),
            Tool("block_list", "LIST block definitions in the drawing. Returns {ok, count, blocks:[names], dynamicCount, dynamicBlocks:[names], hint}. dynamicBlocks flags definitions that are DYNAMIC BLOCKS. Their PARAMETERS ARE NOT READ/WRITTEN (dynamic-block authoring and parameter editing were dropped on purpose: they exist to speed up hand drafting, and an agent that generates coordinates has no use for them). Geometry and attributes of a dynamic block reference are read normally and already reflect its current visibility state, so takeoff is unaffected -- but if a quantity lives ONLY in a dynamic parameter (not in an attribute), it is invisible to these tools; the flag tells you when that risk exists.", new Dictionary<string, object>(), null),
            Tool("entity_render", @"RENDER entities to a PNG image -- the PERCEPTION upgrade: draw any region (bbox) or any selection (handles) of the drawing to a pixel image the LLM can SEE. v3 covers ALL 2D types (Line/Circle/Arc/Polyline/Ellipse/Spline/Text/MText/Dimension/Hatch/Region/Solid/Leader/MLeader/Table/Point/BlockReference) plus color/linetype/lineweight fidelity. PROJECTION: 'plan' (default) is a top view onto XY; 'iso' is a 30-degree isometric view in which 3D solids are drawn as their bounding-box wireframe (12 edges) so you can actually see the massing -- the managed API exposes no BREP edges of Solid3d, so those are bounding boxes, not true silhouettes. Args: {bbox?:{minx,miny,maxx,maxy} (also x0/y0/x1/y1), handles?:[...], projection?:'plan'|'iso', width?, height?, path?}. bbox selects WHICH entites (WCS) and, in plan mode, also frames the viewport; in iso mode the viewport is always recomputed from the projected extents. Returns {ok, path, width, height, projection, drawn, skippedNoExtents, missingHandles, bbox, viewBox, notes}. If nothing matches it returns ok:false kind:empty INSTEAD of writing a blank PNG -- a blank image is indistinguishable from a bug. Pure managed GDI+ redraw (zero command line).", new Dictionary<string, object>
            {
                ["bbox"] = P("object", "Optional {minx,miny,maxx,maxy} region (WCS). Selects entities; in plan mode it also frames the image."),
                ["handles"] = P("array", "Optional handles to render (only these)."),
                ["projection"] = P("string", "plan (default, top view) | iso (isometric; 3D solids become visible bounding-box wireframes)."),
                ["width"] = P("integer", "Image width (default 1024)."),
                ["height"] = P("integer", "Image height (default 768)."),
                ["path"] = P("string", "Optional output PNG path."),
            }, null),
            Tool("drawing_open", "Open a DWG file (Application.DocumentManager.Open) and make it active. Args: {path}. Returns {ok, handle}.", new Dictionary<string, object>
            {
                ["path"] = P("string", "DWG/DXF file path to open."),
            }, new List<string> { "path" }),
            Tool("drawing_save", "Save the active drawing (Database.Save). No args. Returns {ok}.", new Dictionary<string, object>(), null),
            Tool("drawing_saveas", "Save the active drawing to a NEW path (Database.SaveAs). Args: {path}. Returns {ok, path}.", new Dictionary<string, object>
            {
                ["path"] = P("string", "Target DWG path."),
            }, new List<string> { "path" }),
            Tool("drawing_export", "Export active drawing to DXF (Database.DxfOut). Args: {path, format?='DXF'}. Returns {ok, path}.", new Dictionary<string, object>
            {
                ["path"] = P("string", "Target DXF path."),
                ["format"] = P("string", "Only 'DXF' supported via API."),
            }, new List<string> { "path" }),
            Tool("system_quit", "GRACEFUL shutdown used by deploy_plugin.ps1: optionally save modified drawings, close ALL documents (CloseAndDiscard), then Application.Quit() -- NO force-kill, NO save-prompt. Releases the DLL lock cleanly so new binaries can be copied. Args: {save?=true}. When save:false, discards ALL docs WITHOUT saving (use for redeploy where unsaved changes need not persist). With save, a modified drawing that cannot be saved stays open and AutoCAD does not quit (ok:false). Returns {ok, saved:[paths], errors, quitting:true}.", new Dictionary<string, object>
            {
                ["save"] = P("boolean", "Save modified drawings before quit (default true). Set false to discard without saving."),
            }, null),
            Tool("drawing_close", "Close the active drawing (or ALL drawings when all:true) WITHOUT saving by default -- programmatic CloseAndDiscard, never shows a save-prompt, never force-kills. Equivalent to manually closing the drawing window and choosing 'No' to save. Args: {all?=false, save?=false}. CAD process stays running (only the document is closed). Returns {ok, closed, quit:false}.", new Dictionary<string, object>
            {
                ["all"] = P("boolean", "Close all open documents instead of just the active one (default false)."),
                ["save"] = P("boolean", "Save before closing (default false = discard, no save)."),
            }, null),
            Tool("block_create", "Create a BLOCK definition from existing entities (clone them into a new BlockTableRecord). Args: {name, handles:[...]}. Returns {ok, name, blockId}.", new Dictionary<string, object>
            {
                ["name"] = P("string", "Block name."),
                ["handles"] = P("array", "Source entity handles to include."),
            }, new List<string> { "name", "handles" }),
            Tool("block_insert", "If the block definition has ATTDEFs, the AttributeReferences are created with this insert (same as interactive INSERT): constants are skipped, everything else comes in with its default value, and the response reports attributes:N - so attribute_sync is NOT needed afterwards. Insert a BLOCK reference at a position with scale/rotation. Args: {name, position:{x,y}, scale?, angle?}. Returns {ok, handle}.", new Dictionary<string, object>
            {
                ["name"] = P("string", "Existing block name."),
                ["position"] = P("object", "{x,y} insert point."),
                ["scale"] = P("number", "Uniform scale (default 1)."),
                ["angle"] = P("number", "Rotation in degrees."),
            }, new List<string> { "name", "position" }),
            Tool("attribute_get", "Read ATTUTE values of a BlockReference. Args: {handle}. Returns {ok, attributes:[{tag,text}]}.", new Dictionary<string, object>
            {
                ["handle"] = P("string", "BlockReference handle."),
            }, new List<string> { "handle" }),
            Tool("attribute_set", "Write ATTUTE values of a BlockReference. Args: {handle, tag?, text?} OR {handle, values:{tag:text,...}}. Returns {ok, updated}.", new Dictionary<string, object>
            {
                ["handle"] = P("string", "BlockReference handle."),
                ["tag"] = P("string", "Single attribute tag."),
                ["text"] = P("string", "Single attribute value."),
                ["values"] = P("object", "Map of tag->text."),
            }, new List<string> { "handle" }),
            Tool("ucs_get", "Read the CURRENT UCS (origin + xaxis + yaxis). Returns {ok, origin[], xaxis[], yaxis[]}.", new Dictionary<string, object>(), null),
            Tool("ucs_set", "Set a CUSTOM UCS. Args: {origin:{x,y}, xaxis?:{x,y}, yaxis?:{x,y}}. Defaults xaxis=XAxis, yaxis=YAxis. Returns {ok}.", new Dictionary<string, object>
            {
                ["origin"] = P("object", "{x,y} UCS origin."),
                ["xaxis"] = P("object", "{x,y} X axis dir."),
                ["yaxis"] = P("object", "{x,y} Y axis dir."),
            }, new List<string> { "origin" }),
            Tool("ucs_world", "Reset to WORLD UCS. Returns {ok}.", new Dictionary<string, object>(), null),
            Tool("dimstyle_set", "Create/set a DIMENSION STYLE and make it current. Args: {name, text_height?, precision?, suffix?, scale?}. Returns {ok, name}.", new Dictionary<string, object>
            {
                ["name"] = P("string", "DimStyle name."),
                ["text_height"] = P("number", "Dim text height."),
                ["precision"] = P("integer", "Decimal places."),
                ["suffix"] = P("string", "Text suffix (e.g. ' mm')."),
                ["scale"] = P("number", "Dim scale."),
            }, new List<string> { "name" }),
            Tool("textstyle_set", "Create/set a TEXT STYLE and make it current. Args: {name, font?, height?, width_factor?}. Returns {ok, name}.", new Dictionary<string, object>
            {
                ["name"] = P("string", "TextStyle name."),
                ["font"] = P("string", "Font/shape file (e.g. 'txt' -> txt.shx)."),
                ["height"] = P("number", "Text height (0=by style)."),
                ["width_factor"] = P("number", "Width factor."),
            }, new List<string> { "name" }),
            Tool("region_boolean", "Boolean operation on REGIONS (union/subtract/intersect). Args: {operation:'union'|'subtract'|'intersect', handles:[...]}. Returns {ok}.", new Dictionary<string, object>
            {
                ["operation"] = P("string", "union|subtract|intersect."),
                ["handles"] = P("array", "Region handles (>=2)."),
            }, new List<string> { "operation", "handles" }),
            Tool("solid_boolean", "Boolean operation on 3D SOLIDS (union/subtract/intersect). Args: {operation:'union'|'subtract'|'intersect', handles:[...]}. The FIRST handle is the one that survives and receives the result; every other operand is ERASED from the drawing (previously they were left behind as zero-volume shells, which inflated entity/component counts). Returns {ok, handle, volume, operandsErased} -- the result volume comes back so you do not need a second measure.", new Dictionary<string, object>
            {
                ["operation"] = P("string", "union|subtract|intersect."),
                ["handles"] = P("array", "Solid3d handles (>=2)."),
            }, new List<string> { "operation", "handles" }),
            Tool("solid_slice", "SLICE a 3D solid by a plane. The input solid is CUT IN PLACE -- its handle does not change and it becomes the 'positive' half (the side the normal points to). Args: {handle, point:{x,y,z}, normal?:{x,y,z} (default +Z), keep?:'both'|'positive'|'negative'}. Returns {ok, keep, positiveVolume, negativeVolume, totalVolume, positiveHandle, negativeHandle, plane}. With keep='positive' the negative half is erased (no negativeHandle); with keep='negative' the ORIGINAL handle is erased and only negativeHandle survives (positiveHandle is omitted). Use it for storey-by-storey takeoff (cut a wall at +0.000) or to trim a roof into a gable.", new Dictionary<string, object>
            {
                ["handle"] = P("string", "Solid3d handle."),
                ["point"] = P("object", "A point on the cutting plane {x,y,z}."),
                ["normal"] = P("object", "Plane normal {x,y,z}; the side it points to is 'positive'. Default (0,0,1)."),
                ["keep"] = P("string", "both (default) | positive | negative."),
            }, new List<string> { "handle", "point" }),
            Tool("clash_check", "CLASH check between 3D solids (headless, SAME solver as the 9.7 menu panel). Args: {layers?, handles?, tolerance? (REAL geometric tolerance in drawing units, default 1), verify? (SAT re-check, default true), minPenetration?, minArea?, limit?}. Distinguishes kind='touching' (area) vs 'interpenetrating' (penetrationDepth). Returns {count, pairs:[{a,b,kind,area,penetrationDepth,verified,overlap}], solids, naivePairs, testedPairs, verifiedPairs, refuted, kernelCalls, truncated, unit};", new Dictionary<string, object>
            {
                ["layers"] = P("array", "Only solids on these layers (default: all solids in model space)."),
                ["handles"] = P("array", "Explicit solid handles (overrides layers)."),
                ["tolerance"] = P("number", "Contact tolerance in drawing units (default 1)."),
                ["verify"] = P("boolean", "SAT-verify interpenetrations (default true)."),
                ["minPenetration"] = P("number", "Drop pairs shallower than this."),
                ["minArea"] = P("number", "Drop touching pairs smaller than this."),
                ["limit"] = P("number", "Max pairs returned (default 200)."),
            }, null),
            Tool("solid_extrude", "EXTRUDE a closed profile (Region / closed polyline / circle) into a Solid3d along +Z. Args: {profile: handle, height: number, taper?: degrees, eraseProfile?: bool}. Returns {ok, created, volume}.", new Dictionary<string, object>
            {
                ["profile"] = P("string", "Handle of a Region or closed curve."),
                ["height"] = P("number", "Extrusion height (drawing units)."),
                ["taper"] = P("number", "Taper angle in degrees (default 0)."),
                ["eraseProfile"] = P("boolean", "Erase the profile after building (default false)."),
            }, new List<string> { "profile", "height" }),
            Tool("solid_sweep", "SWEEP a closed profile along a path curve (pipe / duct / kerb). Args: {profile: handle, path: handle, eraseProfile?: bool}. Returns {ok, created, volume}.", new Dictionary<string, object>
            {
                ["profile"] = P("string", "Handle of a Region or closed curve (the section)."),
                ["path"] = P("string", "Handle of the path curve."),
                ["eraseProfile"] = P("boolean", "Erase the profile after building (default false)."),
            }, new List<string> { "profile", "path" }),
            Tool("solid_revolve", "REVOLVE a closed profile around an axis. Args: {profile: handle, axis_point:{x,y,z}, axis_dir:{x,y,z}, angle?: degrees (default 360), eraseProfile?: bool}. Returns {ok, created, volume}.", new Dictionary<string, object>
            {
                ["profile"] = P("string", "Handle of a Region or closed curve."),
                ["axis_point"] = P("object", "A point on the axis {x,y,z}."),
                ["axis_dir"] = P("object", "Axis direction {x,y,z}."),
                ["angle"] = P("number", "Revolve angle in degrees (default 360)."),
                ["eraseProfile"] = P("boolean", "Erase the profile after building (default false)."),
            }, new List<string> { "profile", "axis_point", "axis_dir" }),
            Tool("solid_loft", "LOFT between 2+ closed profiles (sections) in order. Args: {sections: [handles], ruled?: bool (default true = straight sides), eraseProfile?: bool}. Returns {ok, created, volume}.", new Dictionary<string, object>
            {
                ["sections"] = P("array", "Handles of 2+ closed profiles, in loft order."),
                ["ruled"] = P("boolean", "Straight-sided loft (default true); false = smooth fit."),
                ["eraseProfile"] = P("boolean", "Erase the profiles after building (default false)."),
            }, new List<string> { "sections" }),
            Tool("explode", "EXPLODE a block/insert/dimension into its component entities (appended to model space). Args: {handle}. Returns {ok, created:[handles]}.", new Dictionary<string, object>
            {
                ["handle"] = P("string", "Entity handle to explode."),
            }, new List<string> { "handle" }),
            Tool("change_begin", "OPEN a change set: groups every subsequent write into ONE undo unit. Call it before a multi-step edit, then change_commit to keep or change_rollback to return to the state before begin. Cross-call on purpose -- a database transaction cannot survive across HTTP calls, UNDO Begin/End/Back can. Returns {ok, changeId, alreadyOpen?, script:{quiescent,activeCommand,lastPrompt,elapsedMs}}. Calling begin twice returns the SAME changeId with alreadyOpen=true (no nested markers). If ok=false the marker was NOT created - do NOT continue writing, there is nothing to roll back to.", new Dictionary<string, object>(), null),
            Tool("change_commit", "CLOSE the change set and KEEP all edits made since change_begin. Returns {ok, changeId, committed, script:{quiescent,activeCommand,lastPrompt,elapsedMs}}. On ok=false the change set stays OPEN (so you can retry commit or fall back to rollback). No-op error when no change set is open.", new Dictionary<string, object>(), null),
            Tool("change_rollback", "ROLL BACK to the state before change_begin, discarding every write in the set. Returns {ok, changeId, rolledBack}. Use after a failed batch instead of guessing how many entities were created. Returns {ok, changeId, rolledBack, groupClosed, script:{quiescent,activeCommand,lastPrompt,elapsedMs}}. groupClosed=false means the drawing DID roll back but the UNDO group failed to close - later entity_undo or a manual Ctrl+Z may then misbehave.", new Dictionary<string, object>(), null),
            Tool("model_check_spec", "ASSERT the drawing matches an expected component list -- the 'did I finish the model?' gate. Args: {expect:[{kind, code?, count?, minVolume?, maxVolume?}], volumeTolerance?=0.02, strict?}. Compares against civil.model.list and returns {ok, status:'pass'|'fail', modelCount, checkedRows, failures:[{kind,code,handle,reason,expected,found}], notChecked:[{kind,reason}]}. status='fail' is a normal result (ok=true): branch on status, not on isError. Failure reasons: missing / count_mismatch / volume_below_min / volume_above_max / unexpected_kind.", new Dictionary<string, object>
            {
                ["expect"] = P("array", "Expected items: {kind, code?, count?, minVolume?, maxVolume?}."),
                ["volumeTolerance"] = P("number", "Relative volume tolerance (default 0.02 = 2%)."),
                ["strict"] = P("boolean", "Also fail on model kinds not listed in expect (default false)."),
            }, new List<string> { "expect" }),
            Tool("layout_list", "LIST layouts (model space + paper layouts) with name, tab order, active flag. Use before plotting or when a command behaves differently in paper space. Returns {ok, count, active, items}.", new Dictionary<string, object>(), null),
            Tool("xref_list", "LIST attached external references: name, saved path, resolved flag, block handle. An unresolved xref means the delivery is broken -- check this before export/plot.", new Dictionary<string, object>(), null),
            Tool("xref_attach", "ATTACH an external DWG and insert it at the origin. Args: {path, name?}. Returns {ok, name, path, handle}. Fails with a hint when the name collides or the file is unreachable.", new Dictionary<string, object>
            {
                ["path"] = P("string", "Absolute path of the DWG to attach."),
                ["name"] = P("string", "Block name (default: file name without extension)."),
            }, new List<string> { "path" }),
            Tool("xref_reload", "RELOAD one xref by name, or ALL xrefs when name is omitted. Returns {ok, count, reloaded}. Use after a referenced file changed on disk.", new Dictionary<string, object>
            {
                ["name"] = P("string", "Xref block name; omit to reload every xref."),
            }, null),
            Tool("layer_edit", "MUTATE the layer table: {action:'delete'|'rename'|'state_list', name, value?}. Deletes refuse layer 0 and the current layer. state_list reads named layer states (writing them is NOT exposed: LayerStateManager needs a viewport ObjectId and could not be verified in this AutoCAD version). Returns {ok, action, ...}.", new Dictionary<string, object>
            {
                ["action"] = P("string", "delete | rename | state_list"),
                ["name"] = P("string", "Layer name (or layer-state name for state_*)."),
                ["value"] = P("string", "New name for rename."),
            }, new List<string> { "action" }),
            Tool("sysvar_get", "READ a system variable (Application.GetSystemVariable). Args: {name?}; omit name to get the list of WRITABLE variables. Returns {ok, name, value, type}.", new Dictionary<string, object>
            {
                ["name"] = P("string", "Variable name, e.g. OSMODE / LTSCALE / INSUNITS."),
            }, null),
            Tool("sysvar_set", "WRITE a system variable — only within a safety whitelist (INSUNITS/OSMODE/LTSCALE/DIMSCALE/…). Variables like FILEDIA/ATTDIA are excluded on purpose: setting them makes later commands block on dialogs nobody can see. Returns {ok, name, value}.", new Dictionary<string, object>
            {
                ["name"] = P("string", "Variable name (must be in the whitelist)."),
                ["value"] = P("string", "New value; numbers are parsed as numbers."),
            }, new List<string> { "name", "value" }),
            Tool("drawing_audit", "AUDIT the drawing database (repairs structural errors). Args: {fix?=true}. Returns {ok, clean, fixedErrors}. Run this before delivery; a second audit should report clean=true.", new Dictionary<string, object>
            {
                ["fix"] = P("boolean", "Repair errors (default true)."),
            }, null),
            Tool("layout_edit", "MUTATE layouts: {action:'create'|'rename'|'delete'|'set_current', name, value?}. Model cannot be deleted. Returns {ok, ...}.", new Dictionary<string, object>
            {
                ["action"] = P("string", "create | rename | delete | set_current"),
                ["name"] = P("string", "Layout name."),
                ["value"] = P("string", "New name for rename."),
            }, new List<string> { "action", "name" }),
            Tool("group_create", "CREATE a named group from entity handles. Args: {name, handles:[...]}. Returns {ok, name, count, missing}. Groups are AutoCAD Group objects (not blocks): dissolving keeps the entities.", new Dictionary<string, object>
            {
                ["name"] = P("string", "Group name (unique)."),
                ["handles"] = P("array", "Entity handles to include."),
            }, new List<string> { "name", "handles" }),
            Tool("group_list", "LIST named groups with member counts and the first 50 handles. Returns {ok, count, items}.", new Dictionary<string, object>(), null),
            Tool("group_dissolve", "DISSOLVE a group by name — the member entities stay. Returns {ok, name, dissolved}.", new Dictionary<string, object>
            {
                ["name"] = P("string", "Group name."),
            }, new List<string> { "name" }),
            Tool("entity_xdata_get", "READ XData of one entity: prefers the CADQTO app, falls back to any XData. Args: {handle}. Returns {ok, count, values:[{type,value}]}.", new Dictionary<string, object>
            {
                ["handle"] = P("string", "Entity handle in hex."),
            }, new List<string> { "handle" }),
            Tool("entity_xdata_set", "WRITE XData on one entity (registers the app automatically). Args: {handle, app?='CADQTO', values:[{type:'string'|'int'|'real'|'point', value}]}. Returns {ok, count}.", new Dictionary<string, object>
            {
                ["handle"] = P("string", "Entity handle in hex."),
                ["app"] = P("string", "Registered application name (default CADQTO)."),
                ["values"] = P("array", "Typed values, e.g. [{type:'string',value:'KZ1'}]."),
            }, new List<string> { "handle", "values" }),
            Tool("block_count", "COUNT block references. Args: {name?}; omit name to count every non-layout block. Returns {ok, count, items:[{name,count}]}. Use it before purge/etransmit: zero-use blocks are dead weight.", new Dictionary<string, object>
            {
                ["name"] = P("string", "Block name; omit for all."),
            }, null),
            Tool("entity_offset", "OFFSET a curve by a distance (Curve.GetOffsetCurves) and append the result to model space. Args: {handle, distance}. Returns {ok, created:[handles]}. Distance sign picks the side.", new Dictionary<string, object>
            {
                ["handle"] = P("string", "Curve handle in hex."),
                ["distance"] = P("number", "Offset distance (drawing units; sign selects side)."),
            }, new List<string> { "handle", "distance" }),
            Tool("select_filter", "SELECT entities by predicates (managed API, no dialogs). Args: {type?, layer?, color?, lineType?, space?:'model'|'paper'|'all'|'current', limit?=200}. Returns {ok, count, truncated, handles}. Use cadqto_write only when you are going to modify them; this is read-only.", new Dictionary<string, object>
            {
                ["type"] = P("string", "Entity type, e.g. LINE / LWPOLYLINE / INSERT."),
                ["layer"] = P("string", "Layer name (exact)."),
                ["color"] = P("string", "Color name or index, e.g. red / 1."),
                ["lineType"] = P("string", "Linetype name."),
                ["space"] = P("string", "model | paper | all | current (default model)."),
                ["limit"] = P("number", "Max handles returned (default 200, cap 5000)."),
            }, null),
            Tool("select_quick", "QSELECT equivalent without a dialog: {property:'layer'|'type'|'color'|'lineType', value, op?:'='|'!='|'contains'} → {ok, count, handles}.", new Dictionary<string, object>
            {
                ["property"] = P("string", "layer | type | color | lineType"),
                ["value"] = P("string", "Value to compare."),
                ["op"] = P("string", "= (default) | != | contains"),
                ["space"] = P("string", "model | paper | all (default all)."),
                ["limit"] = P("number", "Max handles."),
            }, new List<string> { "property", "value" }),
            Tool("select_similar", "SELECTSIMILAR equivalent: same type + layer + color + linetype as the given handle, excluding itself. Args: {handle, space?, limit?}.", new Dictionary<string, object>
            {
                ["handle"] = P("string", "Source entity handle (hex)."),
                ["space"] = P("string", "model | paper | all (default all)."),
                ["limit"] = P("number", "Max handles."),
            }, new List<string> { "handle" }),
            Tool("select_count", "COUNT only (cheap): {type?, layer?, color?, space?} → {ok, count, byType}. No handles returned.", new Dictionary<string, object>
            {
                ["type"] = P("string", "Entity type."),
                ["layer"] = P("string", "Layer name."),
                ["color"] = P("string", "Color."),
                ["space"] = P("string", "model | paper | all."),
            }, null),
            Tool("quality_overkill", "RUN -OVERKILL (remove duplicate/overlapping geometry). Args: {tolerance?, lines?, timeoutMs?}. Returns {ok, sent, lastPrompt, atCommandPrompt}; ok=true only when AutoCAD is quiescent AND back at the command prompt — anything else is kind='unverified', never a fake success.", new Dictionary<string, object>
            {
                ["tolerance"] = P("number", "Optional numeric tolerance fed to OVERKILL."),
                ["lines"] = P("array", "Override the whole prompt sequence (use only if you recorded it on this version)."),
                ["timeoutMs"] = P("number", "Timeout (default 20000)."),
            }, null),
            Tool("quality_standards_check", "CAD standards check against a DWS. CHECKSTANDARDS is dialog-only, so this returns {ok:false, kind:'unsupported'} when the DWS exists and 'not_found' when it does not — it never pretends to have run.", new Dictionary<string, object>
            {
                ["dws"] = P("string", "Path to the .dws standards file."),
            }, new List<string> { "dws" }),
            Tool("quality_zero_length", "FIND zero-length curves (parameter distance < 1e-9). Args: {space?, limit?}. Returns {ok, count, handles}.", new Dictionary<string, object>
            {
                ["space"] = P("string", "model | paper | current (default current)."),
                ["limit"] = P("number", "Max handles."),
            }, null),
            Tool("quality_duplicate", "FIND duplicate entities (same type + identical geometry within tolerance). Args: {tolerance?=1e-6, space?, layer?, limit?}. Returns {ok, count, pairs, truncated}. Read-only report; use quality_overkill to remove.", new Dictionary<string, object>
            {
                ["tolerance"] = P("number", "Geometry tolerance (default 1e-6)."),
                ["space"] = P("string", "model | paper | current."),
                ["layer"] = P("string", "Restrict to one layer."),
                ["limit"] = P("number", "Max pairs."),
            }, null),
            Tool("drawing_properties_get", "READ DWG properties (SummaryInfo): title/subject/author/keywords/comments/revision + custom properties. Returns {ok, ...}.", new Dictionary<string, object>(), null),
            Tool("drawing_properties_set", "WRITE DWG properties: {title?, subject?, author?, keywords?, comments?, custom?:{k:v}}. Returns {ok, readBackOk, ...} — it reads the values back because SummaryInfo writes can be silently dropped.", new Dictionary<string, object>
            {
                ["title"] = P("string", "Title."),
                ["subject"] = P("string", "Subject."),
                ["author"] = P("string", "Author."),
                ["keywords"] = P("string", "Keywords."),
                ["comments"] = P("string", "Comments."),
                ["custom"] = P("object", "Custom key/value map."),
            }, null),
            Tool("attribute_export_csv", "EXPORT block attributes to CSV (UTF-8 with BOM, Excel-friendly). Args: {path, blockName?, scope?:'model'|'all'}. Returns {ok, path, rows, bytes}. Fails when the written file is 0 bytes.", new Dictionary<string, object>
            {
                ["path"] = P("string", "Output CSV path."),
                ["blockName"] = P("string", "Only this block name."),
                ["scope"] = P("string", "model | all (default model)."),
            }, new List<string> { "path" }),
            Tool("layout_page_setup_get", "READ one layout's page setup: device, canonical media, paper size/margins/units, plot type, standard scale, style sheet, rotation, centered, origin. Args: {layout?}. Returns {ok, ...}. 2027 properties are get-only; writing goes through PlotSettingsValidator (see layout_page_setup_set).", new Dictionary<string, object>
            {
                ["layout"] = P("string", "Layout name (default: current)."),
            }, null),
            Tool("layout_page_setup_set", "WRITE a layout's page setup through PlotSettingsValidator (direct property assignment does not compile in 2027). Args: {layout?, device?, media?, scale? ('1:100' or number), styleSheet?, orientation? ('landscape'|'portrait'), fit?, centered?}. Returns {ok, steps:[{step,ok,error}], snapshot} — the snapshot is read back, so 'did it apply' is answerable.", new Dictionary<string, object>
            {
                ["layout"] = P("string", "Layout name (default: current)."),
                ["device"] = P("string", "Plot device name, e.g. DWG To PDF.pc3."),
                ["media"] = P("string", "Canonical media name, e.g. ISO_A3_(420.00_x_297.00_MM)."),
                ["scale"] = P("string", "1:100 / 2:1 / fit / a number (drawing units per mm)."),
                ["styleSheet"] = P("string", "CTB/STB name."),
                ["orientation"] = P("string", "landscape | portrait"),
                ["fit"] = P("boolean", "Scale to fit."),
                ["centered"] = P("boolean", "Center the plot."),
            }, new List<string> { "layout" }),
            Tool("layout_viewport_list", "LIST viewports of a layout: number, handle, center, size, custom scale, locked, frozen-layer count. Args: {layout?}. Falls back to scanning the layout block table for Model layouts.", new Dictionary<string, object>
            {
                ["layout"] = P("string", "Layout name (default: current)."),
            }, null),
            Tool("layout_viewport_create", "CREATE a paper-space viewport. Args: {layout?, centerX, centerY, width, height, scale?}. Returns {ok, handle, number, numberAssigned}. Viewport.Number is assigned by AutoCAD on activation — use handle, not number, right after creation.", new Dictionary<string, object>
            {
                ["layout"] = P("string", "Layout name (default: current)."),
                ["centerX"] = P("number", "Center X in paper units."),
                ["centerY"] = P("number", "Center Y in paper units."),
                ["width"] = P("number", "Viewport width."),
                ["height"] = P("number", "Viewport height."),
                ["scale"] = P("string", "1:100 / fit / number."),
            }, new List<string> { "centerX", "centerY", "width", "height" }),
            Tool("layout_viewport_set", "MODIFY one viewport by {number} or {handle}: scale / locked / center / width / height. Args: {layout?, number?, handle?, scale?, locked?, centerX?, centerY?, width?, height?}.", new Dictionary<string, object>
            {
                ["layout"] = P("string", "Layout name (default: current)."),
                ["number"] = P("number", "Viewport number (from layout_viewport_list)."),
                ["handle"] = P("string", "Viewport handle (preferred right after create)."),
                ["scale"] = P("string", "1:100 / fit / number."),
                ["locked"] = P("boolean", "Lock the viewport."),
                ["centerX"] = P("number", "New center X."),
                ["centerY"] = P("number", "New center Y."),
                ["width"] = P("number", "New width."),
                ["height"] = P("number", "New height."),
            }, new List<string> { "layout" }),
            Tool("layer_set", "SET any subset of a layer's properties and read them back. Args: {name, on?, frozen?, locked?, color?, lineType?, lineWeight?, transparency?(0-90), plot?, description?}. Only passed fields change. color accepts 'red'/'1'/'#FF0000'; an unknown linetype triggers a load from acad.lin and then lists what is available. Returns {ok, layer, fields, changed[], unchanged, notes[], regenerated}. fields is the value READ BACK, not an echo of your input; notes holds per-field warnings. unreadable[] is [{field, reason}] (field='*' when the whole readback failed) and means the write was committed but that value could not be read back - verify with layer_list. fields is null exactly when the whole readback failed, so do not read it blindly. note/notes/conventionNote (whichever appears in the response) is a free-text remark meaning 'this was done, but not exactly what you asked for'; absent or empty means nothing to add.", new Dictionary<string, object>
            {
                ["name"] = P("string", "Layer name."),
                ["on"] = P("boolean", "Layer on/off."),
                ["frozen"] = P("boolean", "Freeze/thaw."),
                ["locked"] = P("boolean", "Lock/unlock."),
                ["color"] = P("string", "red / 1 / #FF0000."),
                ["lineType"] = P("string", "Linetype name."),
                ["lineWeight"] = P("string", "e.g. 0.25mm or -3 (DEFAULT)."),
                ["transparency"] = P("number", "0-90 percent."),
                ["plot"] = P("boolean", "Plot flag."),
                ["description"] = P("string", "Layer description."),
            }, new List<string> { "name" }),
            Tool("layer_isolate", "ISOLATE layers by freezing every other layer (not off - off also affects plot decisions and is harder to undo). Args: {names?:[...]} or {handles?:[...]} (layer inferred from entities). Layer 0 and the current layer are never frozen; they are reported in skipped[]. The pre-isolate freeze state is kept so layer_unisolate can restore it. Returns {ok, isolated[], frozenCount, frozenTotal, thawed[], skipped[], missing[], regenerated}.", new Dictionary<string, object>
            {
                ["names"] = P("array", "Layer names to keep visible."),
                ["handles"] = P("array", "Entity handles; their layers are kept visible."),
            }, null),
            Tool("layer_unisolate", "UNDO layer_isolate by restoring the freeze state captured at isolate time. Args: {names?:[...]} (omit to restore all). No snapshot -> kind='no_snapshot' instead of silently doing nothing. Returns {ok, restored[], failed[{name,reason}]} where ok = (failed.Count == 0) - a partial restore reports ok=false on purpose. Also returns regenerated and count; regenerated=false means the freeze flags are restored but the screen has not been redrawn yet.", new Dictionary<string, object>
            {
                ["names"] = P("array", "Only restore these layers."),
            }, null),
            Tool("layer_match", "PAINT a source entity's layer (and only that) onto target entities - headless LAYMCH for the layer case. Color/linetype/lineweight are NOT copied. Args: {sourceHandle, targetHandles:[...]}. Returns {ok, source, updated[], failed[{handle,reason}]} where ok = (failed.Count == 0). Returns copied[] (what was actually applied) and unknownCopyKeys[] (keys you sent that this tool does not handle) as well as updated[]/failed[].", new Dictionary<string, object>
            {
                ["sourceHandle"] = P("string", "Source entity handle."),
                ["targetHandles"] = P("array", "Target entity handles."),
                ["copy"] = P("array", "Also copy color / lineType / lineWeight."),
            }, new List<string> { "sourceHandle", "targetHandles" }),
            Tool("layer_merge", "MERGE one layer into another: move every entity from `from` to `to`, then delete `from` (refused for layer 0 and the current layer). Args: {from, to, deleteSource?=true}. Returns {ok, moved, from, to, deleted}. Returns {ok, moved, from, to, deleted, failed[], reason}. deleted=false together with a reason means the entities DID move but the layer survived (still referenced from block definitions, xref-dependent, or it is layer 0 / the current layer).", new Dictionary<string, object>
            {
                ["from"] = P("string", "Layer to drain."),
                ["to"] = P("string", "Layer to receive."),
                ["deleteSource"] = P("boolean", "Delete the drained layer (default true)."),
            }, new List<string> { "from", "to" }),
            Tool("layer_filter_list", "LIST layer filters (LAYERFILTER groups). Returns kind='unsupported' with the reason when the 2027 managed API exposes no readable filter tree — it does not fabricate a list.", new Dictionary<string, object>(), null),
            Tool("layer_state_manage", "TRY to save/restore/delete named layer states (LayerStateManager), and list them. The viewport ObjectId this API wants is undocumented in 2027, so the tool PROBES a fixed list of candidates. Args: {action:'save'|'restore'|'list'|'delete', name}. Returns {ok, action, workingCandidate, mask, viewportId, verified, dbMatchesState, regenerated} or {ok=false, tried[{candidate,error}]} when every candidate fails. `verified=false` means the call did not throw but the result could not be independently confirmed - believe dbMatchesState, not `ok`.", new Dictionary<string, object>
            {
                ["action"] = P("string", "save | restore | list | delete"),
                ["name"] = P("string", "Layer state name."),
            }, new List<string> { "action" }),
            Tool("view_named_list", "LIST named views stored in the VIEW table: name, paperspace flag, center, height, width, target, view direction, perspective, UCS association. Args: {}.", new Dictionary<string, object>(), null),
            Tool("view_named_save", "SAVE the current view as a named view. Args: {name, overwrite?=false}. An existing name without overwrite returns kind='exists'.", new Dictionary<string, object>
            {
                ["name"] = P("string", "View name."),
                ["overwrite"] = P("boolean", "Overwrite if it exists."),
            }, new List<string> { "name" }),
            Tool("view_named_restore", "RESTORE a named view (Editor.SetCurrentView). Args: {name, layout?}. Returns the center/height/width actually in effect.", new Dictionary<string, object>
            {
                ["name"] = P("string", "View name."),
                ["layout"] = P("string", "Optional layout to switch to first."),
            }, new List<string> { "name" }),
            Tool("view_named_delete", "DELETE a named view. Args: {name}.", new Dictionary<string, object>
            {
                ["name"] = P("string", "View name."),
            }, new List<string> { "name" }),
            Tool("view_zoom", "ZOOM the current view with the ZOOM command. Args: {mode?:'extents'|'all'|'previous'|'center'|'window' (default extents), p1?:[x,y], p2?:[x,y], center?:[x,y], factor?=2, margin?=0.05}. 'window' zooms to the corners p1/p2; 'center' centres the view on center and magnifies it by factor (2 halves the view height). 'previous' pops an in-process stack filled by view_named_restore and view_set_direction — it does not survive a CAD restart. Returns {ok, mode, before, after} with the view's center, height and width.", new Dictionary<string, object>
            {
                ["mode"] = P("string", "extents | all | previous | center | window"),
                ["p1"] = P("array", "Window first corner [x,y]."),
                ["p2"] = P("array", "Window opposite corner [x,y]."),
                ["center"] = P("array", "Center point [x,y] for mode=center."),
                ["factor"] = P("number", "Magnification for mode=center (default 2)."),
                ["margin"] = P("number", "Extents margin ratio (default 0.05)."),
            }, new List<string>()),
            Tool("view_set_direction", "SET the view direction — headless VPOINT. Args: {kind:'top'|'front'|'right'|'left'|'back'|'bottom'|'swiso'|'seiso'|'neiso'|'nwiso'|'custom', dx?,dy?,dz?}. Returns the direction read back.", new Dictionary<string, object>
            {
                ["kind"] = P("string", "Named direction or 'custom'."),
                ["dx"] = P("number", "Custom X."),
                ["dy"] = P("number", "Custom Y."),
                ["dz"] = P("number", "Custom Z."),
            }, new List<string> { "kind" }),
            Tool("view_visual_style", "LIST visual styles when called with {}, or APPLY one to the current viewport when given {name}. Handles both model space (ViewportTableRecord) and paper space (Viewport entity) by branching on TILEMODE. Args: {name?, styleId?}.", new Dictionary<string, object>
            {
                ["name"] = P("string", "Visual style name."),
                ["styleId"] = P("string", "Visual style handle/id."),
            }, null),
            Tool("view_tilemode", "SWITCH between model space (paper=false, TILEMODE=1) and the last layout (paper=true, TILEMODE=0), then refresh tiled viewports. Args: {paper}. Returns the value read back.", new Dictionary<string, object>
            {
                ["paper"] = P("boolean", "true = paper space / layout."),
            }, new List<string> { "paper" }),
            Tool("ucs_named_list", "LIST named UCSs from the UCS table: name, origin, X/Y axes, world flag, current flag. Args: {}.", new Dictionary<string, object>(), null),
            Tool("ucs_named_save", "CREATE a named UCS. Args: {name, origin:[x,y,z], xAxis:[x,y,z], yAxis:[x,y,z], overwrite?=false}.", new Dictionary<string, object>
            {
                ["name"] = P("string", "UCS name."),
                ["origin"] = P("array", "[x,y,z]."),
                ["xAxis"] = P("array", "[x,y,z]."),
                ["yAxis"] = P("array", "[x,y,z]."),
                ["overwrite"] = P("boolean", "Overwrite if it exists."),
            }, new List<string> { "name" }),
            Tool("ucs_named_restore", "MAKE a named UCS current. Args: {name}. Returns the value read back.", new Dictionary<string, object>
            {
                ["name"] = P("string", "UCS name."),
            }, new List<string> { "name" }),
            Tool("ucs_named_delete", "DELETE a named UCS (WORLD and the current UCS are refused). Args: {name}.", new Dictionary<string, object>
            {
                ["name"] = P("string", "UCS name."),
            }, new List<string> { "name" }),
            Tool("ucs_transform", "TRANSFORM a point between coordinate systems (Matrix3d.AlignCoordinateSystem). Args: {point:[x,y,z], from?:{origin,xAxis,yAxis}, to?:{origin,xAxis,yAxis}} — a missing side means WCS. Returns {ok, result:[x,y,z]}.", new Dictionary<string, object>
            {
                ["point"] = P("array", "[x,y,z] to transform."),
                ["from"] = P("object", "Source CS (default WCS)."),
                ["to"] = P("object", "Target CS (default WCS)."),
            }, new List<string> { "point" }),
            Tool("select_window", "RECTANGULAR window / crossing selection (current space only). Args: {minx, miny, maxx, maxy, crossing?=false, limit?=200}. Corners are normalised before the call. Returns {ok, count, handles[], truncated, status, space, fallback?, fallbackNote?}. ROBUSTNESS: the rectangle API is a view-dependent editor operation and returns PromptStatus.Error when the rectangle is not fully inside the current viewport. In that case this tool re-runs the SAME rectangle as a polygon selection and reports fallback='windowPolygon'|'crossingPolygon' - so a non-empty count can come back even when the rectangle API would have failed. DO NOT read status='Error' as 'no entities there': it means the selection did not execute. Cross-check with entity_query {bounds}, which never depends on the view. For pure 'what is inside this box' questions prefer entity_query {bounds} in the first place.", new Dictionary<string, object>
            {
                ["minx"] = P("number", "Min X."),
                ["miny"] = P("number", "Min Y."),
                ["maxx"] = P("number", "Max X."),
                ["maxy"] = P("number", "Max Y."),
                ["crossing"] = P("boolean", "true = crossing window."),
                ["limit"] = P("number", "Max handles returned."),
            }, new List<string> { "minx", "miny", "maxx", "maxy" }),
            Tool("select_polygon", "POLYGON selection (window or crossing) via Editor.SelectWindowPolygon / SelectCrossingPolygon. Args: {points:[[x,y],...], crossing?=false, limit?=200}. Fewer than 3 points is invalid_input — a 2-point 'polygon' degenerates to a window and would change the semantics.", new Dictionary<string, object>
            {
                ["points"] = P("array", "[[x,y],...] at least 3."),
                ["crossing"] = P("boolean", "Crossing polygon."),
                ["limit"] = P("number", "Max handles returned."),
            }, new List<string> { "points" }),
            Tool("select_fence", "FENCE selection via Editor.SelectFence — picks everything the polyline crosses (the fence need not close). Args: {points:[[x,y],...], limit?=200}.", new Dictionary<string, object>
            {
                ["points"] = P("array", "[[x,y],...] at least 2."),
                ["limit"] = P("number", "Max handles returned."),
            }, new List<string> { "points" }),
            Tool("select_last", "SELECT the last created visible entity (Editor.SelectLast). Returns count=0 on an empty drawing rather than an error. Args: {}.", new Dictionary<string, object>(), null),
            Tool("select_previous", "SELECT the previous selection set (Editor.SelectPrevious). Returns count=0 when there is none. Args: {}.", new Dictionary<string, object>(), null),
            Tool("entity_hyperlink_get", "READ an entity's hyperlinks: name, description, subLocation. Args: {handle}.", new Dictionary<string, object>
            {
                ["handle"] = P("string", "Entity handle."),
            }, new List<string> { "handle" }),
            Tool("entity_hyperlink_set", "WRITE hyperlinks. All links are validated before the transaction starts, so a bad third entry cannot leave the original links already cleared. Args: {handle, links:[{name, description?, subLocation?}], replace?=true}.", new Dictionary<string, object>
            {
                ["handle"] = P("string", "Entity handle."),
                ["links"] = P("array", "[{name,description,subLocation}]."),
                ["replace"] = P("boolean", "false = append."),
            }, new List<string> { "handle", "links" }),
            Tool("entity_field_get", "READ the field bound to a DBText/MText. Returns the raw field expression (%<\\AcVar ...>%) with hasField, plus the evaluated value when the API allows it. Args: {handle, which?='text'}.", new Dictionary<string, object>
            {
                ["handle"] = P("string", "Entity handle."),
                ["which"] = P("string", "text (default)."),
            }, new List<string> { "handle" }),
            Tool("entity_field_set", "WRITE a field expression into DBText/MText and validate it with Field.Parse. Args: {handle, fieldCode}. Returns verified='expression_only' — this writes the expression, it does not build arbitrary field types for you.", new Dictionary<string, object>
            {
                ["handle"] = P("string", "Entity handle."),
                ["fieldCode"] = P("string", "e.g. %<\\AcVar Filename>%."),
            }, new List<string> { "handle", "fieldCode" }),
            Tool("entity_xrecord_get", "READ the extension dictionary (Xrecord) of an entity. Args: {handle, key?} — without key it lists every entry; with key it decodes the ResultBuffer into [{code,type,value}].", new Dictionary<string, object>
            {
                ["handle"] = P("string", "Entity handle."),
                ["key"] = P("string", "Xrecord key."),
            }, new List<string> { "handle" }),
            Tool("entity_xrecord_set", "WRITE an Xrecord into an entity's extension dictionary. Args: {handle, key, values:[{type:'string|int|real|point|handle', value}]}. Note Xrecord codes are NOT XData codes — no 1001 prefix is added.", new Dictionary<string, object>
            {
                ["handle"] = P("string", "Entity handle."),
                ["key"] = P("string", "Xrecord key."),
                ["values"] = P("array", "[{type,value}]."),
            }, new List<string> { "handle", "key", "values" }),
            Tool("entity_xrecord_delete", "DELETE one Xrecord from an entity's extension dictionary. Args: {handle, key}.", new Dictionary<string, object>
            {
                ["handle"] = P("string", "Entity handle."),
                ["key"] = P("string", "Xrecord key."),
            }, new List<string> { "handle", "key" }),
            Tool("block_attdef_create", "CREATE an AttributeDefinition inside a block definition. Args: {block, tag, prompt?, defaultValue?, x, y, height?, layer?, invisible?, constant?, verify?, preset?}. x and y are REQUIRED (they used to be documented as optional, but the implementation refuses without them - otherwise every inserted attribute lands on the block origin and they all overlap). Position is set before AppendEntity for the same reason.", new Dictionary<string, object>
            {
                ["block"] = P("string", "Block definition name."),
                ["tag"] = P("string", "Attribute tag."),
                ["prompt"] = P("string", "Prompt string."),
                ["defaultValue"] = P("string", "Default value."),
                ["x"] = P("number", "Insertion X in the block's coordinate space. REQUIRED."),
                ["y"] = P("number", "Insertion Y in the block's coordinate space. REQUIRED."),
                ["height"] = P("number", "Text height."),
                ["layer"] = P("string", "Layer."),
                ["invisible"] = P("boolean", "Invisible."),
                ["constant"] = P("boolean", "Constant."),
                ["verify"] = P("boolean", "Verify."),
                ["preset"] = P("boolean", "Preset."),
            }, new List<string> { "block", "tag", "x", "y" }),
            Tool("attribute_sync", "block_insert already creates attributes, so this is NOT required after inserting - use it when the block DEFINITION changed later and existing insertions must catch up. PUSH the block definition's AttributeDefinitions onto every insertion — the managed ATTSYNC. Adds missing attributes, updates position/height/default. Args: {block}. Returns {ok, refsScanned, added, removed, updated} (removal may be reported as partial).", new Dictionary<string, object>
            {
                ["block"] = P("string", "Block definition name."),
            }, new List<string> { "block" }),
            Tool("text_style_list", "LIST text styles with the six fields that matter in practice: name, font file, big font, fixed height, width factor, obliquing, shape-file/vertical flags, current flag. Args: {}. A non-zero height is the usual reason text ignores the height you set.", new Dictionary<string, object>(), null),
            Tool("dim_style_list", "LIST dimension styles read from the DimStyleTableRecords themselves (system variables only show the CURRENT style). Args: {}. Fields: name, DimScale, DimTxt, DimAsz, DimLunit, DimDec, current.", new Dictionary<string, object>(), null),
            Tool("table_style_list", "LIST table styles: name + current. Per-row text heights are NOT expanded on purpose - they throw eInvalidInput on some styles and add nothing for takeoff. Args: {}. note/notes/conventionNote (whichever appears in the response) is a free-text remark meaning 'this was done, but not exactly what you asked for'; absent or empty means nothing to add.", new Dictionary<string, object>(), null),
            Tool("table_style_create", "CREATE a table style. overwrite=true deletes the old record first (a reset to defaults), it does not migrate the old settings. Args: {name, overwrite?}.", new Dictionary<string, object>
            {
                ["name"] = P("string", "Table style name."),
                ["overwrite"] = P("boolean", "Replace if it exists."),
            }, new List<string> { "name" }),
            Tool("mleader_style_list", "LIST multileader styles from the MLSTYLE dictionary (it is a DBDictionary, not a symbol table) plus the current one. Args: {}.", new Dictionary<string, object>(), null),
            Tool("mleader_style_create", "CREATE a multileader style through PostMLeaderStyleToDb (the supported entry point - a bare 'new MLeaderStyle()' pushed into the dictionary blows up later with eInvalidInput). Args: {name, textHeight?, arrowSize?, overwrite?}. note/notes/conventionNote (whichever appears in the response) is a free-text remark meaning 'this was done, but not exactly what you asked for'; absent or empty means nothing to add.", new Dictionary<string, object>
            {
                ["name"] = P("string", "Style name."),
                ["textHeight"] = P("number", "Default text height."),
                ["arrowSize"] = P("number", "Arrow size."),
                ["overwrite"] = P("boolean", "Replace if it exists."),
            }, new List<string> { "name" }),
            Tool("mleader_style_set_current", "MAKE a multileader style current; sets both db.MLeaderstyle and the CMLEADERSTYLE system variable so new viewports inherit it. Args: {name}.", new Dictionary<string, object>
            {
                ["name"] = P("string", "Style name."),
            }, new List<string> { "name" }),
            Tool("solid_section", "SECTION solids and return the generated cross-section geometry - the shortest path from a 3D model to a measurable 2D area. Args: {handles?:[], sectionPlane?:{origin:[x,y,z], normal:[x,y,z]}, height?, layerName?, blockName?}. Without sectionPlane the current view direction through the extents centre is used (autoPlane:true). Generation always goes to a block (DestinationNewBlock) - exploding it would be a second write operation. Returns {ok, sectionHandle, blockName, entities:{count,byType}, extents, area}.", new Dictionary<string, object>
            {
                ["handles"] = P("array", "Solid handles (default: all solids in current space)."),
                ["sectionPlane"] = P("object", "{origin,normal}."),
                ["height"] = P("number", "Section height."),
                ["layerName"] = P("string", "Layer for generated geometry."),
                ["blockName"] = P("string", "Destination block name."),
            }, null),
            Tool("mass_properties", "VOLUME / centroid / inertia of **Solid3d** via Solid3dMassProperties. Args: {handles?} where handles is an ARRAY (omit = every Solid3d in current space). Unknown keys are rejected with invalid_input - in particular a singular `handle` is refused rather than silently ignored, because falling back to 'all solids' would hand you valid-looking wrong data. This tool only handles 3D solids: for a 2D entity's length/area/bbox use entity_measure {handle} instead. Totals combine volume and first moments; inertia is per solid only (inertiaPerSolidOnly). Mass is volume x density 1 - multiply yourself. Units are drawing-units cubed.", new Dictionary<string, object>
            {
                ["handles"] = P("array", "Solid handles (ARRAY, not a single handle)."),
            }, null),
            Tool("entity_table_read", "READ a native TABLE entity cell by cell. Args: {handle, maxCells?=400}. Returns {ok, handle, rows, columns, cellCount, returned, truncated, position, tableStyle, rowHeights[], columnWidths[], mergedRanges[], cells:[{row,col,text,isMerged,mergeRange,error}]}. Note the width key is `columns` (not `cols`); rows*columns = cellCount, returned is how many cells actually made it into the array. Truncation exists because a rebar schedule runs to hundreds of cells and would blow up the context.", new Dictionary<string, object>
            {
                ["handle"] = P("string", "Table handle."),
                ["maxCells"] = P("number", "Max cells (default 400)."),
            }, new List<string> { "handle" }),
            Tool("entity_table_write", "WRITE a TABLE: either {handle, cells:[{row,col,text}]} or {handle, rows:[[a,b],...]}. Rows/columns are inserted automatically when the target exceeds the current size, and RecomputeTableBlock(true) runs afterwards (without it the table still shows the OLD text and a re-read returns old values). Args: {handle, cells?, rows?}. Returns {ok, handle, written, rows, columns, addedRows, addedColumns, readBack, failures[], rejected[], hint}. Note the width key is `columns` (not `cols`); addedRows/addedColumns are non-zero when the target grid had to grow, and readBack is a fresh sample of up to 12 cells.", new Dictionary<string, object>
            {
                ["handle"] = P("string", "Table handle."),
                ["cells"] = P("array", "[{row,col,text}]."),
                ["rows"] = P("array", "2D array of strings."),
            }, new List<string> { "handle" }),
            Tool("drawing_limits", "READ ({}) or WRITE ({minx,miny,maxx,maxy}) the drawing limits. All four numbers are required when writing - a partial write would produce an inverted or razor-thin limits box that is harder to debug than an error.", new Dictionary<string, object>
            {
                ["minx"] = P("number", "Min X."),
                ["miny"] = P("number", "Min Y."),
                ["maxx"] = P("number", "Max X."),
                ["maxy"] = P("number", "Max Y."),
            }, null),
            Tool("qa_health_report", "AGGREGATE drawing health check: entity counts by type, zero-length curves, duplicate entities, blank text, entities outside the limits, layer totals (off/frozen/empty), block definitions with zero references, unresolved xrefs. Args: {}. Returns {ok, items:[{metric,value,detail}], score} - every problem metric carries sample handles as evidence, not just a number.", new Dictionary<string, object>(), null),
            Tool("drawing_compare", "DIFF the current drawing against a DWG on disk, entirely headless (opens the other file read-only via a separate Database; the current drawing is never touched). Direction: `path` is treated as the OLD version, so added = present in the current drawing but not in the file (i.e. you added it), removed = the reverse, modified = same layer+type and anchors within tolerance but different geometry. Args: {path, mode?='all'|'geometry'|'text'|'property', layers?:['*wall*'], tolerance?=1e-6, includeXrefs?=false, detail?='summary'|'items', limit?=200}. Returns {ok, counts:{added,removed,modified,unchanged,scanned}, comparedDrawing, comparedVersion, items?:{added[],removed[],modified[{before,after,reason}]}, truncated, notes[]}. Pairing is anchor-proximity only: a shape moved farther than tolerance shows up as added+removed, NOT as modified. Block references are compared as whole references; their inner entities are not expanded. Cross-version reads (e.g. a newer DWG) fail with kind='engine' and the original ErrorStatus.", new Dictionary<string, object>
            {
                ["path"] = P("string", "Absolute path of the DWG/DXF to compare against (opened read-only)."),
                ["mode"] = P("string", "all (default) | geometry | text | property."),
                ["layers"] = P("array", "Only compare these layers; supports * and ? wildcards."),
                ["tolerance"] = P("number", "Anchor pairing tolerance in drawing units (default 1e-6)."),
                ["includeXrefs"] = P("boolean", "Also compare xref/underlay/raster references (default false)."),
                ["detail"] = P("string", "summary (counts only, default) | items (with per-entity detail)."),
                ["limit"] = P("number", "Max rows per category when detail=items (default 200). Counts are always full."),
            }, new List<string> { "path" }),
            Tool("data_excel_roundtrip", @"EXPORT drawing data to .xlsx, READ it back, or IMPORT values back into the drawing. Zero external dependencies: the xlsx is written as minimal OOXML straight into a zip. Args: {action:'export'|'read'|'import', path, sheet?='Sheet1', source?='entities'|'blockattributes'|'table', columns?:[], layer?='*wall*', limit?=5000, overwrite?=false, hasHeader?=true, keyColumn?='handle', valueColumn?, target?='attribute'|'xdata', attributeTag?}. Returns for export {ok, rows, columns, bytes, truncated, notes}; for read {ok, rows, columns, preview, previewRows}; for import {ok, matched, written, skipped:[{key,reason}]}. Every cell is written as text on purpose - handles are hex and areas are long decimals, so numeric coercion would silently change values (""36E"" would become 36). Export refuses to overwrite an existing file unless overwrite:true. Import matches by handle only, and one bad row lands in skipped[] instead of rolling back the batch.", new Dictionary<string, object>
            {
                ["action"] = P("string", "export | read | import."),
                ["path"] = P("string", "Absolute .xlsx path. .xls (binary) is not supported."),
                ["sheet"] = P("string", "Worksheet name (default Sheet1)."),
                ["source"] = P("string", "export only: entities (default) | blockattributes | table."),
                ["columns"] = P("array", "export only: column list; unknown names yield empty cells."),
                ["layer"] = P("string", "export only: layer filter, supports * and ?."),
                ["limit"] = P("number", "export only: max rows (default 5000)."),
                ["overwrite"] = P("boolean", "export only: allow replacing an existing file (default false)."),
                ["hasHeader"] = P("boolean", "read/import: first row is a header (default true)."),
                ["keyColumn"] = P("string", "import: column holding entity handles (default handle)."),
                ["valueColumn"] = P("string", "import: column whose value gets written."),
                ["target"] = P("string", "import: attribute (block attribute, default) | xdata."),
                ["attributeTag"] = P("string", "import with target=attribute: which attribute Tag to write."),
            }, new List<string> { "action", "path" }),
            Tool("plot_layout", @"PLOT one layout to a file via the -PLOT command sequence (NOT PlotEngine, which failed with eInvalidPlotInfo). Args: {path, layout?, device?, media?, scale?, styleSheet?, fit?, toFile?=true, lines?, timeoutMs?=60000, gapMs?}. Returns {ok, path, bytes, sequenceVerified:false, script:{lastPrompt,...}}. Success is decided by the output file's size/mtime, NOT by CommandScript.ok. Requires plot_layout to run OFF the main thread.", new Dictionary<string, object>
            {
                ["path"] = P("string", "Output file path (pdf/dwf depending on device)."),
                ["layout"] = P("string", "Layout name (default: current)."),
                ["device"] = P("string", "Plot device; default keeps the layout's device."),
                ["media"] = P("string", "Canonical media name."),
                ["scale"] = P("string", "1:100 / fit / number."),
                ["styleSheet"] = P("string", "CTB/STB name."),
                ["fit"] = P("boolean", "Scale to fit."),
                ["toFile"] = P("boolean", "Answer 'yes' to write-to-file (default true). Set false for real plotters."),
                ["lines"] = P("array", "Override the whole prompt sequence (escape hatch)."),
                ["timeoutMs"] = P("number", "Command timeout (default 60000)."),
            }, new List<string> { "path" }),
            Tool("plot_publish", "PUBLISH an existing DSD via -PUBLISH. Args: {dsd, timeoutMs?, gapMs?, lines?}. DSD generation is NOT implemented — the file must exist. Returns {ok, dsd, logFiles}.", new Dictionary<string, object>
            {
                ["dsd"] = P("string", "Path to an existing .dsd file."),
                ["timeoutMs"] = P("number", "Command timeout."),
                ["lines"] = P("array", "Override the prompt sequence."),
            }, new List<string> { "dsd" }),
            Tool("plot_style_list", "LIST available plot style tables (CTB/STB) and the current one. Returns {ok, names, items:[{name,type}], currentStyleSheet}. note/notes/conventionNote (whichever appears in the response) is a free-text remark meaning 'this was done, but not exactly what you asked for'; absent or empty means nothing to add.", new Dictionary<string, object>(), null),
            Tool("plot_style_set_current", "SET the current plot style sheet for a layout. Args: {styleSheet, layout?}. Returns {ok, styleSheet} read back from the layout.", new Dictionary<string, object>
            {
                ["styleSheet"] = P("string", "CTB/STB name, e.g. monochrome.ctb."),
                ["layout"] = P("string", "Layout name (default: current)."),
            }, new List<string> { "styleSheet" }),
            Tool("entity_array", "ARRAY by geometry (clone + transform, no -ARRAY command). Args: {kind:'rect'|'polar', handles:[], rows?, cols?, rowSpacing?, colSpacing?, count?, fillAngle?, centerX?, centerY?, rotateItems?, baseX?, baseY?}. Returns {ok, created[], total, associative:false}. The copies are PLAIN entities: editing the original afterwards does NOT move them, and there is no parameterised array object you can re-edit later. note/notes/conventionNote (whichever appears in the response) is a free-text remark meaning 'this was done, but not exactly what you asked for'; absent or empty means nothing to add.", new Dictionary<string, object>
            {
                ["kind"] = P("string", "rect | polar"),
                ["handles"] = P("array", "Source entity handles."),
                ["rows"] = P("number", "Rectangular: row count."),
                ["cols"] = P("number", "Rectangular: column count."),
                ["rowSpacing"] = P("number", "Rectangular: row spacing."),
                ["colSpacing"] = P("number", "Rectangular: column spacing."),
                ["count"] = P("number", "Polar: item count."),
                ["fillAngle"] = P("number", "Polar: fill angle in degrees."),
                ["centerX"] = P("number", "Polar: center X (drawing units, current UCS)."),
                ["centerY"] = P("number", "Polar: center Y."),
                ["rotateItems"] = P("boolean", "Polar: rotate each copy too (default true)."),
                ["baseX"] = P("number", "Polar with rotateItems=false: exact base point X. Default = bounding-box centre (approximate for skewed objects)."),
                ["baseY"] = P("number", "Polar with rotateItems=false: exact base point Y."),
            }, new List<string> { "kind", "handles" }),
            Tool("entity_trim", "TRIM by geometry, not by command prompts. Args: {handles:[cutting edges], targets?:[], pointX, pointY}. Splits the target at every intersection and deletes the segment containing the pick point — the same rule TRIM uses (EDGE=extend off). Returns {ok, trimmed[], created[], erased[], skipped[]} with the real new endpoints. A curve that gets trimmed away completely lands in erased[] and NOT in trimmed[] (there are no endpoints left to report). note/notes/conventionNote (whichever appears in the response) is a free-text remark meaning 'this was done, but not exactly what you asked for'; absent or empty means nothing to add.", new Dictionary<string, object>
            {
                ["handles"] = P("array", "Cutting-edge handles."),
                ["targets"] = P("array", "Optional: restrict to these target handles. Omit = EVERY Line/Arc in the current space except the boundaries (batch)."),
                ["pointX"] = P("number", "Pick point X on the part to remove."),
                ["pointY"] = P("number", "Pick point Y."),
            }, new List<string> { "handles", "pointX", "pointY" }),
            Tool("entity_extend", "EXTEND by geometry: the end nearest the pick point is moved to the nearest intersection with the boundaries' INFINITE extension. Args: {handles:[boundaries], targets?:[], pointX, pointY}. Returns {ok, extended[{handle, end:'start'|'end', oldEnd, newEnd, byLength}]}. Arcs additionally return oldStartAngle/oldEndAngle/newStartAngle/newEndAngle/newSweepDeg in DEGREES (the entity stores radians; this is converted for you). byLength is the distance moved along the curve - for an Arc that is ARC LENGTH, not a straight-line displacement, and its sign is up to the implementation, so compare magnitudes rather than treating it as a signed delta. Polylines may also report vertexIndex, which is the vertex whose leg was extended. note/notes/conventionNote (whichever appears in the response) is a free-text remark meaning 'this was done, but not exactly what you asked for'; absent or empty means nothing to add.", new Dictionary<string, object>
            {
                ["handles"] = P("array", "Boundary handles."),
                ["targets"] = P("array", "Optional: restrict to these target handles. Omit = EVERY Line/Arc in the current space except the boundaries (batch)."),
                ["pointX"] = P("number", "Pick point X near the end to extend."),
                ["pointY"] = P("number", "Pick point Y."),
            }, new List<string> { "handles", "pointX", "pointY" }),
            Tool("entity_fillet", "FILLET two lines by geometry: tangent points at r/tan(theta/2), both lines trimmed (or extended) to them, real Arc created. Args: {radius, h1, h2, p1x, p1y, p2x, p2y}. Returns {ok, arcHandle, tangent1, tangent2, trimmed[], radius, angleDeg}. Parallel or collinear input is refused with a reason instead of a silent no-op. arcHandle is null when radius=0: the two lines are then only extended/trimmed to the corner and NO arc is created (same as FILLET with radius 0). Read note[] rather than assuming an arc always exists. note/notes/conventionNote (whichever appears in the response) is a free-text remark meaning 'this was done, but not exactly what you asked for'; absent or empty means nothing to add.", new Dictionary<string, object>
            {
                ["radius"] = P("number", "Fillet radius."),
                ["h1"] = P("string", "First line handle (required: the line to fillet)."),
                ["h2"] = P("string", "Second line handle (required)."),
                ["p1x"] = P("number", "Pick point on the first line."),
                ["p1y"] = P("number", "…"),
                ["p2x"] = P("number", "Pick point on the second line."),
                ["p2y"] = P("number", "…"),
            }, new List<string> { "radius", "h1", "h2", "p1x", "p1y", "p2x", "p2y" }),
            Tool("entity_chamfer", "CHAMFER two lines by geometry: trim/extend both to the distances and create the connecting line. Args: {d1, d2, h1, h2, p1x, p1y, p2x, p2y}. Returns {ok, chamferHandle, c1, c2, trimmed[]}. chamferHandle is null when d1 and d2 are both 0: the lines then meet at the corner and NO chamfer line is created. note/notes/conventionNote (whichever appears in the response) is a free-text remark meaning 'this was done, but not exactly what you asked for'; absent or empty means nothing to add.", new Dictionary<string, object>
            {
                ["d1"] = P("number", "First chamfer distance."),
                ["d2"] = P("number", "Second chamfer distance."),
                ["h1"] = P("string", "First line handle (hint)."),
                ["h2"] = P("string", "Second line handle (hint)."),
                ["p1x"] = P("number", "Pick point on the first line."),
                ["p1y"] = P("number", "…"),
                ["p2x"] = P("number", "Pick point on the second line."),
                ["p2y"] = P("number", "…"),
            }, new List<string> { "d1", "d2", "h1", "h2", "p1x", "p1y", "p2x", "p2y" }),
            Tool("entity_join", "JOIN collinear lines by geometry; gaps are REFUSED rather than bridged (bridging would invent length and corrupt quantities). Args: {handles:[]}. Non-collinear input returns kind='not_collinear' — polyline generation is out of scope. Returns {ok, joined:{handle,from,to}, removed[], merged}. note/notes/conventionNote (whichever appears in the response) is a free-text remark meaning 'this was done, but not exactly what you asked for'; absent or empty means nothing to add.", new Dictionary<string, object>
            {
                ["handles"] = P("array", "Handles to join (>=2)."),
            }, new List<string> { "handles" }),
            Tool("entity_break", "BREAK by geometry at two points, removing the span between them (p1==p2 splits without removing). Args: {handle, p1x, p1y, p2x, p2y}. Returns {ok, kept:{handle,from,to}, created[]}. Circle is special: it is converted to an Arc - the ORIGINAL entity is erased and kept.handle is a NEW handle (see removed.kind='Circle→Arc'). Do not reuse the old handle afterwards; it points at a deleted object. note/notes/conventionNote (whichever appears in the response) is a free-text remark meaning 'this was done, but not exactly what you asked for'; absent or empty means nothing to add.", new Dictionary<string, object>
            {
                ["handle"] = P("string", "Entity handle."),
                ["p1x"] = P("number", "First break point X."),
                ["p1y"] = P("number", "…"),
                ["p2x"] = P("number", "Second break point X."),
                ["p2y"] = P("number", "…"),
            }, new List<string> { "handle", "p1x", "p1y", "p2x", "p2y" }),
            Tool("block_redefine", "REDEFINE a block from existing entities (clone into the block definition, then Regen). Args: {name, handles:[...], baseX?, baseY?, baseZ?}. WARNING: the block origin is not changed, so pass baseX/baseY when the source geometry is far from 0,0 — otherwise insertions jump.", new Dictionary<string, object>
            {
                ["name"] = P("string", "Block name."),
                ["handles"] = P("array", "Source entity handles."),
                ["baseX"] = P("number", "New base point X (optional)."),
                ["baseY"] = P("number", "New base point Y (optional)."),
                ["baseZ"] = P("number", "New base point Z (optional)."),
            }, new List<string> { "name", "handles" }),
            Tool("block_wblock", "WRITE a block definition to its own DWG (Database.Wblock + SaveAs). Args: {name, path, overwrite?}. Returns {ok, path, bytes}; refuses to overwrite unless overwrite:true.", new Dictionary<string, object>
            {
                ["name"] = P("string", "Block name."),
                ["path"] = P("string", "Target DWG path."),
                ["overwrite"] = P("boolean", "Overwrite an existing file (default false)."),
            }, new List<string> { "name", "path" }),
            Tool("block_rename", "RENAME a block definition. Args: {from, to}. Returns {ok, from, to}.", new Dictionary<string, object>
            {
                ["from"] = P("string", "Existing block name."),
                ["to"] = P("string", "New name."),
            }, new List<string> { "from", "to" }),
            Tool("block_delete", "DELETE a block definition — only when it has zero references (otherwise kind='in_use' with the count). Args: {name}.", new Dictionary<string, object>
            {
                ["name"] = P("string", "Block name."),
            }, new List<string> { "name" }),
            Tool("xref_detach", "DETACH an xref: remove every reference, then erase the definition. Args: {name}. Refuses when the block still has references it cannot remove. Returns {ok, name, removed}.", new Dictionary<string, object>
            {
                ["name"] = P("string", "Xref block name."),
            }, new List<string> { "name" }),
            Tool("xref_unload", "UNLOAD an xref (keep the definition, drop the loaded content). Args: {name}. Returns {ok, name}.", new Dictionary<string, object>
            {
                ["name"] = P("string", "Xref block name."),
            }, new List<string> { "name" }),
            Tool("xref_bind", "BIND an xref into the drawing. Args: {name?, insert?}. insert=true uses INSERT (no xref$0$ prefix); insert=false keeps the xref naming. Returns {ok, bound, names:[{from,to}]}.", new Dictionary<string, object>
            {
                ["name"] = P("string", "Xref name; omit to bind all."),
                ["insert"] = P("boolean", "Use INSERT semantics (default false)."),
            }, null),
            Tool("xref_clip", "CLIP an xref reference to a rectangle (or remove the clip with on=false). Args: {name, x?, y?, width?, height?, on?}. Returns {ok, name, clipped}.", new Dictionary<string, object>
            {
                ["name"] = P("string", "Xref reference block name."),
                ["x"] = P("number", "Clip rectangle origin X."),
                ["y"] = P("number", "Clip rectangle origin Y."),
                ["width"] = P("number", "Clip width."),
                ["height"] = P("number", "Clip height."),
                ["on"] = P("boolean", "false removes the existing clip."),
            }, new List<string> { "name" }),
            Tool("xref_path_fix", "REPOINT an xref to a new file and reload it. Args: {name, newPath}. Returns {ok, name, path, resolved}.", new Dictionary<string, object>
            {
                ["name"] = P("string", "Xref block name."),
                ["newPath"] = P("string", "New DWG path."),
            }, new List<string> { "name", "newPath" }),
            Tool("image_list", "LIST raster images: definition name, path, loaded flag, reference count. Args: {}. Returns {ok, count, items}.", new Dictionary<string, object>(), null),
            Tool("image_attach", "ATTACH a raster image at a point. Args: {path, name?, x?, y?, scale?}. Returns {ok, name, handle, path}. File must exist.", new Dictionary<string, object>
            {
                ["path"] = P("string", "Image file path (png/jpg/tif…)."),
                ["name"] = P("string", "Definition name (default file name)."),
                ["x"] = P("number", "Insertion X (default 0)."),
                ["y"] = P("number", "Insertion Y (default 0)."),
                ["scale"] = P("number", "Uniform scale (default 1)."),
            }, new List<string> { "path" }),
            Tool("image_detach", "DETACH a raster image: erase references and the definition. Args: {name}. Returns {ok, name}.", new Dictionary<string, object>
            {
                ["name"] = P("string", "Image definition name."),
            }, new List<string> { "name" }),
            Tool("underlay_list", "LIST PDF/DWF/DGN underlays: kind, name, path, reference count. Args: {}. Returns {ok, count, items}.", new Dictionary<string, object>(), null),
            Tool("underlay_attach", "ATTACH a PDF/DWF/DGN underlay at a point. Args: {kind:'pdf'|'dwf'|'dgn', path, name?, x?, y?, scale?}. Returns {ok, kind, name, handle}.", new Dictionary<string, object>
            {
                ["kind"] = P("string", "pdf | dwf | dgn"),
                ["path"] = P("string", "Underlay file path."),
                ["name"] = P("string", "Definition name (default file name)."),
                ["x"] = P("number", "Insertion X."),
                ["y"] = P("number", "Insertion Y."),
                ["scale"] = P("number", "Uniform scale."),
            }, new List<string> { "kind", "path" }),
            Tool("underlay_detach", "DETACH an underlay definition and its references. Args: {name}. Returns {ok, name}.", new Dictionary<string, object>
            {
                ["name"] = P("string", "Underlay definition name."),
            }, new List<string> { "name" }),
            Tool("purge", "PURGE unused layers/blocks/styles/linetypes from the drawing. Returns {ok, purged}.", new Dictionary<string, object>(), null),
            Tool("scene_snapshot", "TAKE a snapshot of model space (handle/type/layer/color/bbox per entity). Use it as the 'before' of an assertion: scene_snapshot → do something → scene_diff. Returns {ok, data:{snapshotId, count, byType, byLayer, handles, bbox}}. Snapshots live in memory (same CAD session only, last 20 kept).", new Dictionary<string, object>(), null),
            Tool("scene_diff", "DIFF the drawing against an earlier scene_snapshot: what was added / removed / changed (handle, type, layer) plus addedByType / addedByLayer. This is how you ASSERT that clicking a button actually did something — no screenshots needed. Args: {since: <snapshotId>}. Returns {ok, data:{addedCount, removedCount, changedCount, added:[...], removed:[...], addedByType, addedByLayer}}.", new Dictionary<string, object>
            {
                ["since"] = P("string", "snapshotId returned by scene_snapshot."),
            }, new List<string> { "since" }),
            Tool("route_and_wait", "RUN a menu route and WAIT for its UI to appear (dialog / palette). Handles the two hard parts for you: the route is dispatched in a real command context (otherwise ShowModalDialog silently fails), and the waiting happens off the main thread (otherwise it deadlocks with the modal loop). Args: {route (e.g. CADQTO_WLGXT), expect? (window title substring), timeoutMs?=8000}. Returns {ok, data:{route, elapsedMs, appeared:[{title,className,isModal,handle}]}}.", new Dictionary<string, object>
            {
                ["route"] = P("string", "Route name, e.g. CADQTO_WLGXT or WLGXT (prefix added automatically)."),
                ["expect"] = P("string", "Optional window-title substring to wait for."),
                ["timeoutMs"] = P("integer", "Timeout in ms (default 8000)."),
            }, new List<string> { "route" }),
            Tool("command_script", "RUN one command plus its prompt INPUTS (selection / points / strings), then wait until AutoCAD is idle again. This is how you automate flows that prompt on the command line (GetSelection / GetPoint / GetString) — e.g. {lines:['_.LINE','0,0','1000,1000','']}. Tips: an empty string means a bare Enter; to feed a selection either pre-set it with entity_select (pickfirst) or pass 'all'. Runs off the main thread (it must poll while sending). Returns {ok, data:{lines, elapsedMs, quiescent, activeCommand, lastPrompt}}; ok=false when the command is still waiting for input at timeout.", new Dictionary<string, object>
            {
                ["lines"] = P("array", "First item = command (e.g. '_.LINE'), the rest are the answers to its prompts ('0,0', 'all', '' for Enter)."),
                ["timeoutMs"] = P("integer", "How long to wait for idle (default 15000)."),
                ["esc"] = P("boolean", "Send ESC ESC before starting (default false)."),
                ["gapMs"] = P("integer", "Delay between lines in ms (default 250)."),
                ["force"] = P("boolean", "Skip the 'must be idle first' guard. Use when the command is ALREADY waiting for input (e.g. a panel button just started GetSelection)."),
            }, new List<string> { "lines" }),
            Tool("ui_windows", "LIST top-level windows of THIS AutoCAD process (title/class/rect/visible/modal). Call it when you need to know whether a dialog is open and what it is called. Returns {ok, data:{pid,count,windows:[...]}}.", new Dictionary<string, object>(), null),
            Tool("ui_tree", "DUMP the control tree (UI Automation) of a window: name, control type, class, automationId, rect, enabled/offscreen, supported patterns, current value, and a stable PATH. This is the replacement for screenshots when a modal dialog is in the way. Args: {window?: 'title substring' (empty = main window), depth?=6, max?=400}. Returns {ok, data:<node tree>}.", new Dictionary<string, object>
            {
                ["window"] = P("string", "Window title substring (e.g. '网络关系图'). Empty = main AutoCAD window."),
                ["depth"] = P("integer", "Max tree depth (default 6)."),
                ["max"] = P("integer", "Max nodes (default 400)."),
            }, null),
            Tool("ui_find", "FIND controls by name/type/regex inside a window; returns flat list with PATH + supported patterns (use the path with ui_click/ui_set_text for exact targeting). Args: {window?, name?, type?, regex?, includeOffscreen?=false, max?=40}. Returns {ok, data:{count,matches:[...]}}.", new Dictionary<string, object>
            {
                ["window"] = P("string", "Window title substring."),
                ["name"] = P("string", "Name substring (case-insensitive)."),
                ["type"] = P("string", "ControlType: Button/RadioButton/Edit/CheckBox/ComboBox/ListItem/MenuItem/Text/Window..."),
                ["regex"] = P("string", "Regex on Name (alternative to name)."),
                ["includeOffscreen"] = P("boolean", "Include offscreen elements (default false)."),
                ["max"] = P("integer", "Max matches (default 40)."),
            }, null),
            Tool("ui_click", "CLICK a control. mode=auto (default): tries Invoke / Select / Toggle / Expand, falls back to a mouse click at the control's own rect centre. mode=mouse: skip UIA patterns and click by coordinate at once -- USE THIS when the button is expected to BLOCK (e.g. a panel button that starts GetSelection: UIA Invoke waits for the main thread and times out). Args: {window?, name?, path?, type?, mode?}. Returns {ok, action}.", new Dictionary<string, object>
            {
                ["window"] = P("string", "Window title substring."),
                ["name"] = P("string", "Control name (substring)."),
                ["path"] = P("string", "Exact path from ui_tree/ui_find, e.g. '0/0' (preferred, unambiguous)."),
                ["type"] = P("string", "Optional ControlType filter to disambiguate same-named elements."),
                ["mode"] = P("string", "auto (default) = UIA patterns first; mouse = click by coordinate immediately (for buttons that block the main thread)."),
            }, null),
            Tool("ui_set_text", "TYPE INTO an edit box: ValuePattern.SetValue, else focus + select-all + SendKeys. Args: {window?, name?, path?, type?, value}. Returns {ok, action}.", new Dictionary<string, object>
            {
                ["window"] = P("string", "Window title substring."),
                ["name"] = P("string", "Control name (substring)."),
                ["path"] = P("string", "Exact path from ui_tree/ui_find."),
                ["type"] = P("string", "Optional ControlType filter."),
                ["value"] = P("string", "Text to set."),
            }, new List<string> { "value" }),
            Tool("ui_send_keys", "SEND raw keys to a window (fallback for controls without UIA patterns). Keys use SendKeys syntax: '{ENTER}', '{ESC}', '^a', '%{F4}'. Args: {window?, keys}. Returns {ok, action}.", new Dictionary<string, object>
            {
                ["window"] = P("string", "Window title substring (empty = main window)."),
                ["keys"] = P("string", "SendKeys string, e.g. '{ENTER}'."),
            }, new List<string> { "keys" }),
            Tool("ui_close_window", "CLOSE a window by posting WM_CLOSE (same as clicking the X; for a modal dialog = Cancel). Refuses to close the main frame when no title is given. Args: {window}. Returns {ok, action}.", new Dictionary<string, object>
            {
                ["window"] = P("string", "Window title substring."),
            }, new List<string> { "window" }),
            Tool("ui_cleanup_dialogs", "CLOSE every modal dialog of this AutoCAD process (owned windows / class #32770); the main frame and docked palettes are left alone. Use it as test teardown, or to rescue a session stuck on an unknown dialog. ok=false means something is still open (the message lists what was closed and how many remain).", new Dictionary<string, object>(), null),
            Tool("ui_close_all_windows", "CLOSE every visible top-level window of this AutoCAD process EXCEPT the main frame: dialogs, docked/floating palettes, text window. Use it as per-test teardown so repeated runs do not pile up panels on screen (ok=false means something is still open and lists it).", new Dictionary<string, object>(), null),
            Tool("ui_wait", "WAIT until a window (and optionally a named control) appears. Use right after clicking a Ribbon button that opens a dialog. Args: {window?, name?, timeoutMs?=10000}. Returns {ok:true/false, action}.", new Dictionary<string, object>
            {
                ["window"] = P("string", "Window title substring."),
                ["name"] = P("string", "Optional control name to wait for inside that window."),
                ["timeoutMs"] = P("integer", "Timeout in ms (default 10000)."),
            }, null),
            };
            // LeanToolset and AppendHeadlessApiTools run before the annotation loop, so whatever
            // this call adds to tools goes through Annotate together with the entries above. When
            // LeanToolset() returns true, the list stays exactly as the initializer built it. The
            // call receives the same list object that is returned in full mode and searched for
            // cadqto_status in lean mode. Anything appended here is therefore visible in both
            // paths.
            if (!LeanToolset())
                AppendHeadlessApiTools(tools);
            // Runs Annotate once on every dictionary present at this point: the initializer's
            // tools plus anything appended just above. The list is typed List<object>, and the
            // pattern test both skips non-dictionary elements and gives Annotate a typed
            // dictionary argument. Entries added after this loop, namely the alignment and terrain
            // tools, are not passed through it. cadqto_status is handled here, and the lean path
            // later reuses that same dictionary object. Whether it goes through Annotate again is
            // then decided by the lean loop's annotations-key check.
            foreach (var t in tools)
                if (t is Dictionary<string, object> td) Annotate(td);
            // From here on, tools are added with tools.Add after the Annotate loop has finished,
            // so these alignment and terrain entries are returned exactly as Tool builds them. In
            // full mode they sit at the end of the list. In lean mode they are built and then left
            // behind in tools, because only cadqto_status is copied into the short list.
            // alignment_list takes no arguments: empty properties and a null required list. Its
            // description asks for this call first, because every other alignment tool needs an id
            // taken from its output.
            tools.Add(Tool("alignment_list", "LIST horizontal alignments stored in this drawing (XRecord CADQTO_ALIGNMENTS). Each item: {id, name, curves, profile, length, start_station, display_handle, valid, error}. Call this first to discover ids.", new Dictionary<string, object>(), null));
            // Only id is required. The description promises the raw stored JSON alongside the
            // parsed fields, which lets a caller see both what is stored and how it was read.
            // Azimuth is documented in degrees, as with alignment_put's start_azimuth_deg. Curve
            // and profile entries use the same {x,y,radius,spiral} and {station,elevation,radius}
            // shapes that alignment_put accepts, so a read result lines up with the write
            // arguments.
            tools.Add(Tool("alignment_get", "GET one alignment's full parameters: start station/point/azimuth(deg), tail length, curves[{x,y,radius,spiral}], profile[{station,elevation,radius}], tolerance, display handle, plus the raw JSON actually stored in XRecord.", new Dictionary<string, object>
            {
                ["id"] = P("string", "Alignment id from alignment_list."),
            }, new List<string> { "id" }));
            // alignment_put is the only alignment tool whose required list goes beyond id: both id
            // and curves are mandatory. The two-PI minimum and every default (chord tolerance 1
            // mm, max segment 20 m, ditch depth 0.6 m) exist only in description text, because P
            // never emits minItems or default keys. Nested shapes such as {x,y,radius,spiral} are
            // declared only as 'array' or 'object', with no items schema. want_spline is typed
            // 'number' and documented as 1, not as a boolean. Example: curves:[] satisfies this
            // schema, since the two-PI rule lives in prose only.
            tools.Add(Tool("alignment_put", "PUT (create or replace) an alignment's parameters — the single source of truth. Validates by building the alignment in memory before writing; invalid parameters are rejected and nothing is written. Does NOT redraw: run command XLREB afterwards to rebuild the display polyline. Args: {id, name?, start_station?, start_x?, start_y?, start_azimuth_deg?, tail_length?, profile_start_elevation?, chord_tolerance_mm?, max_segment?, want_spline?, curves:[{x,y,radius,spiral}], profile:[{station,elevation,radius}], breaks?, superelevations?, widenings?, ditch?, retaining_walls?, pavement?}. curves needs at least 2 PIs (the last one only orients the final tangent). ditch / retaining_walls / pavement feed the earthwork quantities (see alignment_earthwork); leaving all three out keeps the historical earthwork numbers bit-for-bit identical.", new Dictionary<string, object>
            {
                ["id"] = P("string", "Alignment id (also the XRecord dictionary key)."),
                ["name"] = P("string", "Display name."),
                ["start_station"] = P("number", "Start station in metres (e.g. 0 or 1000)."),
                ["start_x"] = P("number", "Start point X."),
                ["start_y"] = P("number", "Start point Y."),
                ["start_azimuth_deg"] = P("number", "Start azimuth in DEGREES, measured from +Y clockwise."),
                ["tail_length"] = P("number", "Straight extension after the last HZ, metres (0 = stop at HZ)."),
                ["profile_start_elevation"] = P("number", "Centreline elevation at start station."),
                ["chord_tolerance_mm"] = P("number", "Polyline chord tolerance in mm (default 1). Affects geometry: it is stored so rebuilds are reproducible."),
                ["max_segment"] = P("number", "Max segment length on straights, metres (default 20)."),
                ["want_spline"] = P("number", "1 = also draw a NURBS display spline."),
                ["curves"] = P("array", "PIs: {x, y, radius, spiral}. radius 0 = no curve at that PI."),
                ["profile"] = P("array", "Vertical PIs: {station, elevation, radius}. radius 0 = no vertical curve."),
                ["breaks"] = P("array", "Station equations (断链): {new_station, old_station} — same physical point, written as new=old. new>old = 长链 (station overlap), new<old = 短链 (station gap). All station inputs/outputs are SURFACE stations; geometry uses continuous chainage internally."),
                ["superelevations"] = P("array", "Superelevation per PI (超高): {curve_index (1-based, matches JD number), rate (percent; positive = lean to the inside of the curve, negative = reverse/inverted), runoff_length (metres, 0 = use full spiral), lead_in (metres before ZH), shape (0 linear / 1 smooth)}. Runoff is placed inside the transition spirals; with no spiral it extends into the tangent and a warning is reported."),
                ["widenings"] = P("array", "Curve widening per PI (加宽): {curve_index, width (metres, 0 = estimate from wheelbase geometry), transition_length (0 = same as superelevation runoff), shape}. Applied on the INSIDE of the curve."),
                ["ditch"] = P("object", "Side ditch (边沟), one geometry for the whole alignment. {shape ('trapezoid' | 'rectangle' | 'triangle', default trapezoid), bottom_width (m, default 0.6), depth (m, default 0.6; 0 = no ditch), inner_slope / outer_slope (1:m — m, default 1 each), shoulder_gap (m between the shoulder edge and the ditch lip, default 0)}. Its cut volume is reported separately as ditch_cut (a separate pay item, never mixed into total_cut). Omit = no ditch."),
                ["retaining_walls"] = P("array", "Retaining walls (挡墙): {from_station, to_station, side ('left' | 'right' | 'both', default both), wall_type ('vertical' | 'raking' | 'overhanging' — recorded for drawing/quantity only, fill is always measured to a vertical wall back), top_width (m, default 1), height (m; 0 = derive from the edge fill/cut depth), foundation_depth (m, default 0.5), foundation_projection (m, default 0)}. Inside the interval that side does NOT search for a side slope: the subgrade stops at the wall back and Width = top_width + foundation_projection."),
                ["pavement"] = P("object", "Pavement structure (路面结构层): {surface_thickness, base_thickness, subbase_thickness} in metres (default all 0 = no structure). Earthwork is then measured to the SUBGRADE (design elevation − total thickness), and the structure itself is reported separately as pavement_volume = road width × thickness × station spacing.")
            }, new List<string> { "id", "curves" }));
            // Requires id only. The description separates stored parameters from drawn geometry:
            // this removes the stored record, while the display polyline stays in the drawing. A
            // caller who wants both gone must also erase that entity by handle, for example with
            // entity_erase and the display_handle that alignment_list reports for the alignment.
            // Doing it in the other order also works, since the two pieces of data are independent
            // according to the description.
            tools.Add(Tool("alignment_delete", "DELETE an alignment's stored parameters. The display polyline on the drawing is NOT erased — delete it separately if needed. Args: {id}.", new Dictionary<string, object>
            {
                ["id"] = P("string", "Alignment id.")
            }, new List<string> { "id" }));
            // Requires id and station. offset is listed in the description's Args but left out of
            // the required list, so a caller may omit it. The offset sign is positive to the right
            // of the direction of travel. Example: station 1200 with offset -3.5 asks for the
            // point 3.5 m to the left of the centreline at that station. z is read from the
            // vertical profile at the station. alignment_inverse answers the opposite question and
            // returns the same field set plus distance.
            tools.Add(Tool("alignment_forward", "FORWARD (station + offset -> coordinates). Returns {ok, station, offset, x, y, z, azimuth_deg, on_alignment, station_text}. Offset sign: POSITIVE = right of travel direction. z comes from the vertical profile at that station. Args: {id, station, offset}.", new Dictionary<string, object>
            {
                ["id"] = P("string", "Alignment id."),
                ["station"] = P("number", "Station in metres."),
                ["offset"] = P("number", "Offset in metres; positive = right."),
            }, new List<string> { "id", "station" }));
            // All three of id, x and y are required, since an inverse needs a full plan point. The
            // result fields mirror alignment_forward, with distance added. The description gives
            // the accuracy on spirals as about 1e-3 m, because the station there is found by a
            // scan and a ternary search rather than in closed form. A forward-then-inverse round
            // trip on a spiral can therefore come back differing from the input station in the
            // third decimal place.
            tools.Add(Tool("alignment_inverse", "INVERSE (x,y -> station + offset). Returns {ok, station, offset, distance, z, azimuth_deg, on_alignment, station_text}. On spirals there is no analytic inverse: this does a coarse scan then a ternary search inside the locked element, accurate to ~1e-3 m. Args: {id, x, y}.", new Dictionary<string, object>
            {
                ["id"] = P("string", "Alignment id."),
                ["x"] = P("number", "World X."),
                ["y"] = P("number", "World Y."),
            }, new List<string> { "id", "x", "y" }));
            // Only id is required. interval and limit fall back to the defaults stated in the
            // text: 20 m and 500 rows. Critical points are always added on top of the regular
            // steps. Example: a 12 km alignment sampled every 20 m yields 601 regular stations
            // plus the critical points. That is above the default 500-row cap, which is the case
            // the returned truncated flag exists to report, so raise limit for long alignments.
            tools.Add(Tool("alignment_sample", "SAMPLE the alignment every N metres (stations, coordinates, elevation, azimuth, radius). Critical points (ZH/HY/QZ/YH/HZ and element joints) are always included. Returns {ok, count, truncated, items:[{station,x,y,z,azimuth_deg,radius}]}. Args: {id, interval?, limit?}.", new Dictionary<string, object>
            {
                ["id"] = P("string", "Alignment id."),
                ["interval"] = P("number", "Station step in metres (default 20)."),
                ["limit"] = P("number", "Max rows (default 500)."),
            }, new List<string> { "id" }));
            // Only id is required, and every template value has a default in its property text
            // (half width 5 m, crown 2 %, shoulder 1 m at 3 %, fill 1:1.5, cut 1:1.0, spacing 20
            // m). ground_mode decides which of ground_z, ground_slope_pct and terrain_id matter, a
            // dependency the flat schema cannot express. Ditch, wall and pavement inputs are
            // absent here because, per the description, they come from alignment_put's stored
            // parameters. Average end area example: fill areas of 10 and 14 m² at stations 20 m
            // apart give (10+14)/2×20 = 240 m³.
            tools.Add(Tool("alignment_earthwork", "ROAD EARTHWORK by average-end-area over the alignment. Returns {ok, length, sections, ground_mode, terrain_id, missing_ground_sections, total_fill, total_cut, ditch_cut, total_cut_with_ditch, wall_length, pavement_volume, pavement_thickness, ditch_enabled, retaining_wall_count, net_balance, template, extras, warnings, items:[{station,fill_area,cut_area,fill_volume,cut_volume,cumulative_fill,cumulative_cut,truncated,ditch_cut_area,ditch_cut_volume,wall_segment_length,pavement_volume,left_width,right_width,left_wall,right_wall}]}. Side ditch, retaining walls and pavement layers come from the alignment's stored parameters (alignment_put) — they are design data, not per-call options. Ground sources: ground_mode='flat' (one elevation), 'cross' (centre elevation + transverse %) or 'tin' (a stored terrain model built by DMTJ / terrain_put; outside the TIN hull returns NaN and the section is counted in missing_ground_sections — never extrapolated, never treated as 0). Args: {id, half_width?, crown_slope_pct?, shoulder_width?, shoulder_slope_pct?, fill_slope?, cut_slope?, ground_mode?, ground_z?, ground_slope_pct?, terrain_id?, interval?, limit?, ignore_superelevation?}.", new Dictionary<string, object>
            {
                ["id"] = P("string", "Alignment id."),
                ["half_width"] = P("number", "Carriageway half width, m (default 5)."),
                ["crown_slope_pct"] = P("number", "Crown cross-fall, % (default 2)."),
                ["shoulder_width"] = P("number", "Shoulder width, m (default 1)."),
                ["shoulder_slope_pct"] = P("number", "Shoulder cross-fall, % (default 3)."),
                ["fill_slope"] = P("number", "Fill side slope 1:n — n (default 1.5)."),
                ["cut_slope"] = P("number", "Cut side slope 1:n — n (default 1.0)."),
                ["ground_mode"] = P("string", "'flat', 'cross' or 'tin' (default flat). 'tin' uses a stored ground model — pass terrain_id when the drawing holds more than one."),
                ["ground_z"] = P("number", "Ground elevation (flat) or centre ground elevation (cross)."),
                ["ground_slope_pct"] = P("number", "Transverse ground slope, %, only for cross."),
                ["terrain_id"] = P("string", "Ground model id for ground_mode='tin'. Omit to use the only stored terrain; an ambiguous or unknown id is an explicit error."),
                ["interval"] = P("number", "Section spacing, m (default 20)."),
                ["limit"] = P("number", "Max rows returned (default 200)."),
                ["ignore_superelevation"] = P("number", "1 = ignore the alignment's stored superelevation/widening, for A/B comparison (default 0 = use them).")
            }, new List<string> { "id" }));
            // Only id is required, and speed defaults to 80. The description restricts speed to
            // five values and calls anything else an error, but P emits no enum, so the schema
            // itself accepts any number. The check changes nothing in the drawing, and csv_path is
            // optional. The min-tangent rule in the text scales with speed. At V = 80 km/h, 6V
            // requires 480 m between same-direction curves and 2V requires 160 m between reverse
            // curves.
            tools.Add(Tool("alignment_check", "DESIGN CODE CHECK (规范检查) of the stored alignment against JTG D20-2017 limits for a given design speed — the same rule engine as the GFJC command (Core/Construct/Alignment/DesignCheck). Seven rules: min-radius (circular curve minimum radius, general value), min-spiral (Ls >= max(R/9, table)), max-grade, min-grade-length, vertical-curve-radius (convex/concave separately), flat-inside-vertical (a vertical curve lying entirely inside a horizontal curve → warning), min-tangent-between (6V for same-direction / 2V for reverse curves between consecutive circular curves, V in km/h). ADVISORY ONLY — nothing in the drawing is modified; choosing between 'widen the radius', 'lower the design speed' or 'justify the absolute value' is a design decision. Rules whose table values are not yet verified against the code carry 待核 in `clause` and are listed in `pending_rules` — treat those as reference only. speed accepts exactly 40/60/80/100/120 km/h; anything else is an explicit error (never rounded to the nearest row). Returns {ok, id, name, design_speed, length, horizontal_curves, vertical_curves, count, error_count, warning_count, info_count, has_error, pending_rules, csv_path, summary, truncated, items:[{rule_id,rule_name,severity,severity_text,station,station_text,actual,limit,unit,clause,message}]}. Args: {id, speed?, limit?, csv_path?}.", new Dictionary<string, object>
            {
                ["id"] = P("string", "Alignment id."),
                ["speed"] = P("number", "Design speed in km/h: 40, 60, 80, 100 or 120 (default 80). Every limit is derived from it."),
                ["limit"] = P("number", "Max issue rows returned (default 500)."),
                ["csv_path"] = P("string", "Optional absolute path; when given the full issue list is also written there as UTF-8 CSV (with BOM).")
            }, new List<string> { "id" }));
            // Only id is required. interval defaults to the alignment's stored max_segment rather
            // than a fixed number. Changing max_segment through alignment_put therefore also
            // changes the station spacing of these tables unless interval is passed.
            // include_content is a number flag. With 1, the CSV text is returned inline, which the
            // description marks as large, so the default returns only paths, sizes and line
            // counts.
            tools.Add(Tool("alignment_tables", "EXPORT the three delivery tables as CSV (UTF-8 with BOM): direct-curve table, station coordinate table, vertical curve + station elevation tables. Returns {ok, directory, count, items:[{table,path,bytes,lines}]}. Args: {id, interval?, include_content?}.", new Dictionary<string, object>
            {
                ["id"] = P("string", "Alignment id."),
                ["interval"] = P("number", "Station step for station tables (default = alignment max_segment)."),
                ["include_content"] = P("number", "1 = also return the CSV text (large).")
            }, new List<string> { "id" }));
            // Only id is required. Sheet geometry is given in paper millimetres and scale
            // denominators, and the text says INSUNITS converts it to drawing units. Example with
            // the defaults: a 120 × 70 mm frame at 1:200 covers 24 m by 14 m of real section.
            // columns=2 puts frames 1 and 2 on one row and starts frame 3 on the next. Sections
            // wider than the frame are reported as overflow, not rescaled, so widen frame_width or
            // raise hscale when overflow comes back true.
            tools.Add(Tool("alignment_section_draw", "DRAW cross-section sheets (one framed box per station: frame, 2 m grid, ground line, design line with side slopes, fill/cut fill, centre line, station + area header, toe offsets) into model space, laid out in N columns — the same code path as the DMTX command. Drawing units are PAPER MILLIMETRES centred on origin_x/origin_y, converted to drawing units by INSUNITS. Content that does not fit the frame is reported (overflow=true + warnings) and is NEVER auto-scaled (that would silently falsify the stated scale). Returns {ok, id, drawing, sections, interval, ground_mode, terrain_id, total_fill, total_cut, missing_ground_sections, hscale, vscale, columns, frame_width, frame_height, sheet_width, sheet_height, frames, rows, primitive_count, entity_count, skipped, layers, overflow, bounds, warnings}. Args: {id, origin_x?, origin_y?, interval?, half_width?, crown_slope_pct?, shoulder_width?, shoulder_slope_pct?, fill_slope?, cut_slope?, ground_mode?, ground_z?, ground_slope_pct?, terrain_id?, hscale?, vscale?, frame_width?, frame_height?, columns?}.", new Dictionary<string, object>
            {
                ["id"] = P("string", "Alignment id."),
                ["origin_x"] = P("number", "Sheet lower-left corner X in the drawing (default 0)."),
                ["origin_y"] = P("number", "Sheet lower-left corner Y in the drawing (default 0)."),
                ["interval"] = P("number", "Section spacing, m (default 20)."),
                ["half_width"] = P("number", "Carriageway half width, m (default 5)."),
                ["crown_slope_pct"] = P("number", "Crown cross-fall, % (default 2)."),
                ["shoulder_width"] = P("number", "Shoulder width, m (default 1)."),
                ["shoulder_slope_pct"] = P("number", "Shoulder cross-fall, % (default 3)."),
                ["fill_slope"] = P("number", "Fill side slope 1:n — n (default 1.5)."),
                ["cut_slope"] = P("number", "Cut side slope 1:n — n (default 1.0)."),
                ["ground_mode"] = P("string", "'flat', 'cross' or 'tin' (default flat) — same semantics as alignment_earthwork."),
                ["ground_z"] = P("number", "Ground elevation (flat) or centre ground elevation (cross)."),
                ["ground_slope_pct"] = P("number", "Transverse ground slope, %, only for cross."),
                ["terrain_id"] = P("string", "Ground model id for ground_mode='tin'."),
                ["hscale"] = P("number", "Horizontal scale denominator (default 200 = 1:200)."),
                ["vscale"] = P("number", "Vertical scale denominator (default 200 = 1:200)."),
                ["frame_width"] = P("number", "Single frame width, paper mm (default 120)."),
                ["frame_height"] = P("number", "Single frame height, paper mm (default 70)."),
                ["columns"] = P("number", "Frames per row (default 2); the rest wraps to the next row.")
            }, new List<string> { "id" }));
            // Only id is required. The defaults describe a 420 × 200 mm sheet at 1:2000
            // horizontally and 1:200 vertically, a tenfold vertical exaggeration. Example: 420 mm
            // at 1:2000 spans 840 m of alignment, so check the overflow and warnings fields when
            // drawing anything longer at default settings. crown_slope_pct and half_width here
            // only place the superelevation band. Ground is sampled at the centreline, so
            // ground_slope_pct does not change the ground line.
            tools.Add(Tool("alignment_profile_draw", "DRAW the longitudinal profile sheet (frame, 100 m / 2 m grid, ground line at the CENTRELINE, design line, PI verticals with grade+length labels, vertical-curve R/T/E labels, 20 m station ticks with 100 m labels, superelevation band, and a 3-row element table) into model space — the same code path as the ZDMX command. Paper millimetres centred on origin_x/origin_y. Returns {ok, id, drawing, length, ground_points, ground_mode, terrain_id, vertical_curves, hscale, vscale, width, height, sheet_width, sheet_height, station_ticks, grade_labels, vertical_curve_labels, super_bands, table_rows, primitive_count, entity_count, skipped, layers, overflow, bounds, warnings}. Args: {id, origin_x?, origin_y?, interval?, hscale?, vscale?, width?, height?, station_tick?, station_label?, ground_mode?, ground_z?, ground_slope_pct?, terrain_id?, crown_slope_pct?, half_width?}.", new Dictionary<string, object>
            {
                ["id"] = P("string", "Alignment id."),
                ["origin_x"] = P("number", "Sheet lower-left corner X in the drawing (default 0)."),
                ["origin_y"] = P("number", "Sheet lower-left corner Y in the drawing (default 0)."),
                ["interval"] = P("number", "Ground sampling step, m (default 20)."),
                ["hscale"] = P("number", "Horizontal scale denominator (default 2000 = 1:2000)."),
                ["vscale"] = P("number", "Vertical scale denominator (default 200 = 1:200)."),
                ["width"] = P("number", "Sheet width, paper mm (default 420 = A3 landscape)."),
                ["height"] = P("number", "Sheet height, paper mm (default 200)."),
                ["station_tick"] = P("number", "Station tick spacing, m (default 20)."),
                ["station_label"] = P("number", "Station label spacing, m (default 100)."),
                ["ground_mode"] = P("string", "'flat', 'cross' or 'tin' (default flat) — ground line uses the centreline (offset 0)."),
                ["ground_z"] = P("number", "Ground elevation (flat) or centre ground elevation (cross)."),
                ["ground_slope_pct"] = P("number", "Transverse ground slope, %, only for cross (does not change the centreline)."),
                ["terrain_id"] = P("string", "Ground model id for ground_mode='tin'."),
                ["crown_slope_pct"] = P("number", "Crown cross-fall used to place the superelevation runoff, % (default 2)."),
                ["half_width"] = P("number", "Carriageway half width used to place the superelevation runoff, m (default 5).")
            }, new List<string> { "id" }));
            // terrain_put passes an empty required list, so Tool emits no required key. Every
            // argument is optional at the schema level, including points and contours, even though
            // the description builds the model from them. Text defaults: contour_step 2 m,
            // height_jump_limit 50, anomaly_radius 20, max_points 20000, and id falls back to T1,
            // T2 and so on. Anomaly example: two points 15 m apart in plan with z 102 and 160
            // differ by 58, which is above 50, and lie within the 20 m radius. They are reported,
            // and both remain in the model.
            tools.Add(Tool("terrain_put", "BUILD a TIN ground model from explicit points and/or contours and store it in the drawing (CADQTO_TERRAINS), same code path as the DMTJ command. Contours are sampled along their polyline at contour_step. Neighbouring points whose height jumps more than height_jump_limit are reported as anomalies (a classic sign that a text label's coordinates were read as an elevation) but are NOT dropped. A build failure stores nothing. Returns {ok, id, name, vertex_count, triangle_count, contour_samples, standalone_points, input_points, merged_vertices, min_z, max_z, mean_z, plan_area, coverage, anomaly_count, anomalies, notes, warnings}. Args: {id?, name?, points?, contours?, contour_step?, height_jump_limit?, anomaly_radius?, max_points?}.", new Dictionary<string, object>
            {
                ["id"] = P("string", "Terrain id (dictionary key). Default T1, T2 …"),
                ["name"] = P("string", "Terrain display name."),
                ["points"] = P("array", "Elevation points: [[x,y,z], …] or [{x,y,z}, …]. These are used as-is (no resampling)."),
                ["contours"] = P("array", "Contours: [{z, points:[[x,y],…], closed?}, …]. z is the contour's own elevation; sample points inherit it."),
                ["contour_step"] = P("number", "Contour sampling step in metres (default 2, 0 = polyline vertices only)."),
                ["height_jump_limit"] = P("number", "Warn when two neighbouring points differ by more than this in Z (default 50)."),
                ["anomaly_radius"] = P("number", "XY radius within which two points count as neighbours (default 20)."),
                ["max_points"] = P("number", "Hard cap on input points (default 20000)."),
            }, new List<string>()));
            // Both props and req are empty here. The empty required list takes the same branch as
            // null in Tool, so the entry has properties:{} and no required key. The ids this
            // returns are the values that terrain_get, terrain_delete and the terrain_id argument
            // of the alignment earthwork and drawing tools expect.
            tools.Add(Tool("terrain_list", "LIST the ground models stored in this drawing. Returns {ok, count, items:[{id,name,created,vertex_count,triangle_count,input_points,min_z,max_z}]}.", new Dictionary<string, object>(), new List<string>()));
            // Only id is required. x and y are each optional, and the description ties the probe
            // to passing both. The schema cannot state that x and y go together, so the text is
            // the only place that rule appears. A point outside the TIN hull is reported with
            // covered=false and no z.
            tools.Add(Tool("terrain_get", "READ one ground model's summary. Pass x and y to also get Z at that point (covered=false means the point is outside the TIN hull and z is left out — it is never extrapolated). Returns {ok, id, name, vertex_count, triangle_count, input_points, min_z, max_z, z?, covered?}.", new Dictionary<string, object>
            {
                ["id"] = P("string", "Terrain id."),
                ["x"] = P("number", "Optional world X to probe."),
                ["y"] = P("number", "Optional world Y to probe."),
            }, new List<string> { "id" }));
            // Requires id. Terrain ids are the dictionary keys under which terrain_put stored each
            // model. After this call, the same id given to alignment_earthwork with
            // ground_mode='tin' is an unknown id, which that tool's description says is reported
            // as an explicit error. Alignment data that referred to the deleted terrain is left
            // unchanged.
            tools.Add(Tool("terrain_delete", "DELETE a stored ground model by id. Returns {ok, id}.", new Dictionary<string, object>
            {
                ["id"] = P("string", "Terrain id."),
            }, new List<string> { "id" }));
            // full is tested only here, after every tool has been built and the first batch has
            // gone through Annotate. With full=true the caller gets every entry, including the
            // alignment and terrain tools appended after the Annotate loop. The four gateway tools
            // defined below are never part of the full list. A caller asking for full therefore
            // gets the direct tools, but not cadqto_read, cadqto_write, cadqto_tools or
            // cadqto_tool_schema.
            if (full)
                return tools;
            // core is the lean catalogue. It holds two doors that dispatch to other tools by name,
            // split into read-only and write, two discovery tools for finding names and schemas,
            // and cadqto_status. Building it as a separate list means nothing from the long list
            // reaches lean mode except the status entry copied in below. The long list's other
            // entries are still built above only to be discarded.
            var core = new List<object>();
            // cadqto_read requires only tool. args is optional and typed 'object' with no nested
            // schema, because its shape depends on which tool is named. The names in the property
            // description are examples that a caller is expected to confirm with cadqto_tools,
            // since none of them is an entry of core. The description states that write tools are
            // refused here, which gives hosts one entry point they can approve for inspection
            // without approving edits.
            core.Add(Tool("cadqto_read", "READ-ONLY door to this CAD session. Call any read-only tool by name: {tool:'entity_query', args:{...}}. Refuses write tools (use cadqto_write). Use cadqto_tools to discover names, cadqto_tool_schema for the full input schema. Prefer this door for inspection: hosts can auto-approve it.", new Dictionary<string, object>
            {
                ["tool"] = P("string", "Read-only tool name, e.g. entity_query / civil_api_call / cadqto_routes."),
                ["args"] = P("object", "Arguments object for that tool."),
            }, new List<string> { "tool" }));
            // cadqto_write has the same tool and args pair as cadqto_read and adds an optional
            // opId. The description ties opId to the idempotency journal that cadqto_op_status and
            // cadqto_op_list inspect. After a timeout, a caller resends the same opId, not a new
            // one. Example per these descriptions: a call with opId 'a1' that timed out and is
            // resent with 'a1' is replayed, not executed again, while resending it as 'a2' would
            // run the edit a second time.
            core.Add(Tool("cadqto_write", "WRITE door. Same shape as cadqto_read, but for tools that modify the drawing or files. Pass opId to make the call idempotent: re-sending the same opId will NOT execute twice (it replays). Destructive tools also honour the CLI's confirmation policy.", new Dictionary<string, object>
            {
                ["tool"] = P("string", "Tool name, e.g. entity_create / civil_api_call / drawing_save."),
                ["args"] = P("object", "Arguments object for that tool."),
                ["opId"] = P("string", "Optional idempotency key. Reuse it to retry safely after a timeout."),
            }, new List<string> { "tool" }));
            // No argument is required. The tool count quoted in this description is fixed text,
            // and nothing here derives it from tools.Count, so it does not follow additions or
            // removals in the lists above. readOnlyOnly narrows results to tools that cadqto_read
            // accepts, and limit defaults to 30 rows per the text. Results omit full schemas,
            // which is why cadqto_tool_schema exists as a separate second step.
            core.Add(Tool("cadqto_tools", "SEARCH the full tool catalog (the 92-tool surface behind the two doors). Returns name / title / readOnly / destructive / one-line summary, WITHOUT full schemas, so it is cheap to call repeatedly. Flow: cadqto_tools → cadqto_tool_schema → cadqto_read|write.", new Dictionary<string, object>
            {
                ["query"] = P("string", "Keywords (Chinese or English), e.g. 'block 属性', 'solid 挤出'. Empty = list all."),
                ["readOnlyOnly"] = P("boolean", "Only tools safe for cadqto_read (default false)."),
                ["limit"] = P("number", "Max rows (default 30)."),
            }, null));
            // tool is required and must be an exact name as returned by cadqto_tools, not a search
            // keyword. The description tells callers to cache the result. The entries written in
            // this method are built from fixed literals on each call, so repeated lookups of the
            // same name within a session have nothing new to return.
            core.Add(Tool("cadqto_tool_schema", "FULL definition of one tool: description, inputSchema and annotations. Cache it; schemas do not change within a session.", new Dictionary<string, object>
            {
                ["tool"] = P("string", "Exact tool name from cadqto_tools."),
            }, new List<string> { "tool" }));
            // Copies cadqto_status into the lean list by reference. dds is the same dictionary
            // object that sits in tools and has already gone through the Annotate loop above. The
            // name is read with TryGetValue and an as-string cast. An entry without a name key, or
            // with a non-string name, yields null and fails the comparison instead of throwing.
            // The comparison ignores case, and every matching entry is added, not just the first.
            // Among the entries built in this method only one carries that name.
            foreach (var t in tools)
                if (t is Dictionary<string, object> dds && string.Equals(dds.TryGetValue("name", out var nameValue) ? nameValue as string : null, "cadqto_status", StringComparison.OrdinalIgnoreCase))
                    core.Add(dds);
            // Runs Annotate on the four gateway tools and on any other core entry that has no
            // annotations key. Entries that already carry that key are left untouched, so the
            // status entry is not passed to Annotate a second time when the earlier loop left that
            // key on it. The returned list keeps core's insertion order, with cadqto_status last.
            foreach (var t in core)
                if (t is Dictionary<string, object> d && !d.ContainsKey("annotations")) Annotate(d);
            // The lean result holds the four gateway entries plus each entry that matched
            // cadqto_status. With the entries built in this method that comes to 4 + 1 = 5
            // elements. Elements are typed object, although each is a Dictionary<string, object>.
            // A caller that reads keys such as name or inputSchema therefore has to test or cast
            // each element, as the loops above do. The status element is the same dictionary
            // object held in tools. The rest of tools, including the alignment and terrain
            // entries, is not part of what is returned here.
            return core;
        }
    }
}
