// window.websql: a page's SQL on its book database, answered by Storage.executeSqlExt through
// completeQuery(id, rows) or failQuery(message, id).
(function () {
    var pending = {}, last = 0;
    window.websql = {
        executeSql: function (query, params, success, fail) {
            var id = 'websql' + (++last);
            pending[id] = { success: success, fail: fail };
            prompt(JSON.stringify([query, params || [], id]), 'gap:["Storage","executeSqlExt","' + id + '"]');
        },
        completeQuery: function (id, rows) {
            var call = pending[id];
            delete pending[id];
            if (call && call.success) call.success(rows);
        },
        failQuery: function (message, id) {
            var call = pending[id];
            delete pending[id];
            if (call && call.fail) call.fail(message);
        }
    };
})();
