// Browser storage used by LocalStorageService: LocalStorage.local keeps values across visits,
// LocalStorage.session only for the tab. A missing key reads as null.
window.LocalStorage = (function () {
    function wrap(store) {
        return {
            get: function (key) { return store.getItem(key); },
            set: function (key, value) { store.setItem(key, value); },
            delete: function (key) { store.removeItem(key); }
        };
    }
    return { local: wrap(window.localStorage), session: wrap(window.sessionStorage) };
})();
