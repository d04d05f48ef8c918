// EMZ playground: reads the session's scene from Revit, lets the user move, turn and re-lead each site's tag block,
// and posts the resulting commit plan back. Routes: /api/scene, /api/view-lines, /api/events, /api/commit, /api/cancel.
(function () {
  'use strict';
  var session = new URLSearchParams(location.search).get('session') || '';
  var conn = 'tab-' + Date.now().toString(36) + '-' + Math.random().toString(36).slice(2, 10);
  var svg = document.getElementById('drawing');
  var statusText = document.getElementById('status');
  var commitButton = document.getElementById('commit');
  var NS = 'http://www.w3.org/2000/svg';
  var scene = null, states = [], selected = null, active = true;

  function status(text) { statusText.textContent = text; }
  function el(name, attrs, parent) {
    var node = document.createElementNS(NS, name);
    Object.keys(attrs).forEach(function (k) { node.setAttribute(k, attrs[k]); });
    (parent || svg).appendChild(node);
    return node;
  }
  // Points travel as [x, y] arrays (paper millimetres).
  function attachPoint(region) {
    if (!region) return [0, 0];
    if (region.kind === 'point') return region.point;
    return region.defaultPoint;
  }

  // Paper millimetres with Y up; the SVG is flipped so the drawing reads as in Revit.
  function toSvg(p) { return { x: p[0], y: -p[1] }; }

  function initialState(site) {
    var start = site.initialPlacement;
    var touch = attachPoint(site.attachRegion);
    if (start) {
      return { site: site, mode: 'place', center: start.center, angle: start.angleRad, hasLeader: start.hasLeader,
               touch: start.leaderTouch || touch, elbow: start.leaderElbow, placedBy: site.origin === 'standard-presolved' ? 'standard' : 'lane', edited: false };
    }
    return { site: site, mode: 'auto', center: [touch[0], touch[1] + site.blockHeightMm * 2], angle: 0, hasLeader: true,
             touch: touch, elbow: null, placedBy: 'user', edited: false };
  }

  function markEdited(state) {
    state.edited = true;
    if (state.placedBy === 'lane') state.placedBy = 'lane-edited';
  }

  function draw() {
    while (svg.firstChild) svg.removeChild(svg.firstChild);
    var b = scene.bounds, pad = 20;
    svg.setAttribute('viewBox', [b.minX - pad, -b.maxY - pad, (b.maxX - b.minX) + 2 * pad, (b.maxY - b.minY) + 2 * pad].join(' '));
    (scene.cropLoops || []).forEach(function (loop) {
      el('polygon', { 'class': 'crop', points: loop.map(function (p) { var q = toSvg(p); return q.x + ',' + q.y; }).join(' ') });
    });
    (scene.staticObstacles && scene.staticObstacles.modelPolygons || []).forEach(function (polygon) {
      el('polygon', { 'class': 'line', fill: 'none', points: polygon.points.map(function (p) { var q = toSvg(p); return q.x + ',' + q.y; }).join(' ') });
    });
    states.forEach(function (state) {
      var site = state.site, t = toSvg(state.touch), c = toSvg(state.center);
      el('circle', { 'class': 'attach', cx: t.x, cy: t.y, r: 0.6 });
      if (state.mode === 'suppress') return;
      if (state.hasLeader && state.mode === 'place') {
        var pts = [c].concat(state.elbow ? [toSvg(state.elbow)] : []).concat([t]);
        el('polyline', { 'class': 'leader', points: pts.map(function (p) { return p.x + ',' + p.y; }).join(' ') });
      }
      var w = site.blockWidthMm, h = site.blockHeightMm;
      var rect = el('rect', { 'class': 'tag' + (state === selected ? ' selected' : '') + (state.mode === 'auto' ? ' auto' : ''),
        x: c.x - w / 2, y: c.y - h / 2, width: w, height: h,
        transform: 'rotate(' + (-state.angle * 180 / Math.PI) + ' ' + c.x + ' ' + c.y + ')' });
      rect.addEventListener('mousedown', function (e) { startDrag(e, state); });
    });
    renderTable();
  }

  function renderTable() {
    var body = document.querySelector('#sites tbody');
    body.innerHTML = '';
    states.forEach(function (state) {
      var row = document.createElement('tr');
      if (state === selected) row.className = 'selected';
      row.innerHTML = '<td>' + state.site.siteId + '</td><td>' + (state.site.hostDisplayId || state.site.hostElementId) + '</td>';
      var cell = document.createElement('td'), pick = document.createElement('select');
      [['place', 'Place'], ['auto', 'Auto'], ['suppress', 'No tag']].forEach(function (o) {
        var opt = document.createElement('option'); opt.value = o[0]; opt.textContent = o[1]; pick.appendChild(opt);
      });
      pick.value = state.mode;
      pick.addEventListener('change', function () { state.mode = pick.value; draw(); });
      cell.appendChild(pick); row.appendChild(cell);
      row.addEventListener('click', function () { selected = state; draw(); });
      body.appendChild(row);
    });
  }

  function startDrag(e, state) {
    e.preventDefault();
    selected = state;
    var matrix = svg.getScreenCTM().inverse(), start = svg.createSVGPoint();
    start.x = e.clientX; start.y = e.clientY;
    var origin = start.matrixTransform(matrix), from = state.center.slice();
    function move(ev) {
      var p = svg.createSVGPoint(); p.x = ev.clientX; p.y = ev.clientY;
      var now = p.matrixTransform(matrix);
      state.center = [from[0] + (now.x - origin.x), from[1] - (now.y - origin.y)];
      state.mode = 'place';
      markEdited(state);
      draw();
    }
    function up() { window.removeEventListener('mousemove', move); window.removeEventListener('mouseup', up); }
    window.addEventListener('mousemove', move);
    window.addEventListener('mouseup', up);
    draw();
  }

  window.addEventListener('keydown', function (e) {
    if (!selected || !active) return;
    if (e.key === 'r' || e.key === 'R') {
      selected.angle = selected.angle === 0 ? Math.PI / 2 : 0;
      markEdited(selected); draw();
    } else if (e.key === 'l' || e.key === 'L') {
      selected.hasLeader = !selected.hasLeader;
      if (!selected.hasLeader) selected.elbow = null;
      markEdited(selected); draw();
    }
  });

  function plan() {
    var placed = [], auto = [], suppressed = [];
    states.forEach(function (state) {
      var id = state.site.siteId;
      if (state.mode === 'auto') auto.push(id);
      else if (state.mode === 'suppress') suppressed.push(id);
      else placed.push({ siteId: id, center: state.center, angleRad: state.angle, hasLeader: state.hasLeader,
        leaderTouch: state.hasLeader ? state.touch : null, leaderElbow: state.hasLeader ? state.elbow : null,
        leaderExitSide: null, placedBy: state.placedBy });
    });
    return { schemaVersion: 6, sessionId: session, placed: placed, autoHandleSiteIds: auto, suppressedSiteIds: suppressed,
             unreadySiteIds: [], laneCount: 0 };
  }

  commitButton.addEventListener('click', function () {
    commitButton.disabled = true;
    status('Writing tags in Revit…');
    fetch('/api/commit', { method: 'POST', headers: { 'Content-Type': 'application/json', 'X-Emz-Session': session, 'X-Emz-Conn': conn },
                           body: JSON.stringify(plan()) })
      .then(function (r) { return r.json(); })
      .then(function (response) {
        if (response.ok) status('Done: ' + response.placedCount + ' placed, ' + response.autoHandledCount + ' auto, ' +
                               response.unplacedCount + ' unplaced, ' + response.failedCount + ' failed. You can close this tab.');
        else { status('Revit refused the commit: ' + response.error); commitButton.disabled = false; }
      })
      .catch(function (error) { status('Commit failed: ' + error); commitButton.disabled = false; });
  });

  document.getElementById('cancel').addEventListener('click', function () {
    fetch('/api/cancel', { method: 'POST', headers: { 'X-Emz-Session': session } })
      .then(function () { active = false; commitButton.disabled = true; status('Session cancelled. You can close this tab.'); });
  });

  var events = new EventSource('/api/events?session=' + encodeURIComponent(session) + '&conn=' + encodeURIComponent(conn));
  events.addEventListener('connected', function () { if (scene) status('Connected to Revit.'); });
  ['superseded', 'closed'].forEach(function (name) {
    events.addEventListener(name, function (e) {
      active = false; commitButton.disabled = true; events.close();
      try { status(JSON.parse(e.data).reason); } catch (x) { status('The session ended.'); }
    });
  });

  fetch('/api/scene?session=' + encodeURIComponent(session))
    .then(function (r) { if (!r.ok) throw new Error('HTTP ' + r.status); return r.json(); })
    .then(function (data) {
      scene = data;
      document.getElementById('title').textContent = data.documentTitle + ' — ' + data.viewName;
      states = data.sites.map(initialState);
      draw();
      commitButton.disabled = !active;
      status(data.sites.length + ' sites. Connected to Revit.');
    })
    .catch(function (error) { status('Could not read the scene: ' + error); });
})();
